/*
 * Holds entities of one type in a concurrent dictionary keyed by id and serves lookups, filtered
 * and sorted queries, upserts and deletes over it. The dictionary comes from the caller, so
 * anything else holding the same instance sees every change made here. Get and Delete on a missing
 * id throw whatever exception the notfound factory builds, a new one per call.
 */
using GarsaTec.Definitions;
using GarsaTec.Implementations.Conditions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarsaTec.Implementations
{
    public class CacheService<TKey, TEntity> : ICacheService<TKey, TEntity>
        where TEntity : IEntity<TKey>
    {
        private readonly ConcurrentDictionary<TKey, TEntity> _cache;
        private readonly Func<Exception> _notfound;

        public CacheService(ConcurrentDictionary<TKey, TEntity> cache, Func<Exception> notfound)
        {
            _cache = cache;
            _notfound = notfound;
        }

        public void Init(IEnumerable<TEntity> entities, Func<TEntity, TKey> keySelector)
        {
            // Init replaces the whole contents; if two entities map to the same key, the later one
            // in the sequence wins.
            _cache.Clear();
            foreach (var entity in entities)
                _cache[keySelector(entity)] = entity;
        }

        public TEntity Upsert(TKey id, TEntity entity)
        {
            // TryUpdate swaps in the new entity only while the stored value is still the one just
            // read; the passed entity is returned either way.
            if (_cache.TryGetValue(id, out TEntity? entityValue))
                _cache.TryUpdate(id, entity, entityValue);
            else
                _cache.TryAdd(id, entity);

            return entity;
        }
        public TEntity Get(TKey id)
        {
            if (_cache.TryGetValue(id, out TEntity? entity))
                return entity;
            throw _notfound();
        }
        public IEnumerable<TEntity> Query(Expression<Func<TEntity, bool>> predicate)
        {
            return _cache.Select(x => x.Value).Where(x => predicate.Compile()(x));
        }
        public (IEnumerable<TEntity>, int) Query(Func<TEntity, bool> predicate, OrderBy orderBy, int limit)
        {
            var items = orderBy == null
                ? [.. _cache.Select(x => x.Value).Where(predicate)]
                : (orderBy.Desc
                        ? _cache.Select(x => x.Value).Where(predicate).OrderByDescending(x => GetPropertyValue(x, orderBy.Name)).ToArray()
                        : _cache.Select(x => x.Value).Where(predicate).OrderBy(x => GetPropertyValue(x, orderBy.Name)).ToArray());

            // The count is taken before the limit: with 50 matches and limit 10 the call returns
            // 10 items and 50, and a limit of 0 or less returns all matches.
            var count = items.Length;
            return limit > 0
                ? (items.Take(limit), count)
                : (items, count);
        }
        public IEnumerable<TEntity> GetAll()
        {
            return _cache.Select(x => x.Value);
        }
        public void Delete(TKey id)
        {
            if (_cache.TryRemove(id, out _))
                return;
            throw _notfound();
        }
        private static object? GetPropertyValue(object obj, string propertyPath)
        {
            if (obj == null)
                throw new ArgumentException($"Value cannot be null.", nameof(obj));
            if (propertyPath == null)
                throw new ArgumentException($"Value cannot be null.", nameof(propertyPath));

            // A dotted path recurses one segment at a time: "Address.City" reads Address, then
            // City on that value; an unknown name gives null, and a null value partway along makes
            // the next call throw ArgumentException.
            if (propertyPath.Contains('.'))
            {
                var parts = propertyPath.Split('.', 2);
                return GetPropertyValue(GetPropertyValue(obj, parts[0]), parts[1]);
            }
            else
            {
                var prop = obj.GetType().GetProperty(propertyPath);
                return prop == null
                    ? null
                    : prop.GetValue(obj, null);
            }
        }
    }
}
