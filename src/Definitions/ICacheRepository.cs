/*
 * Cache contracts: ICacheRepository fills a cache from a DbContext, returns JObjects, and exposes
 * the cache as ICacheService<object>, while the keyed service stores entities by id.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using GarsaTec.Implementations.Conditions;

namespace GarsaTec.Definitions;

public interface ICacheRepository
{
    Task<IEnumerable<JObject>> InitCacheAsync(DbContext context);

    ICacheService<object> GetCacheService();
}

/// <summary>
/// Covariant (out), so a keyed service over a reference-type entity converts to
/// ICacheService&lt;object&gt;.
/// </summary>
public interface ICacheService<out TEntity>
{
    IEnumerable<TEntity> GetAll();
}

public interface ICacheService<in TKey, TEntity> : ICacheService<TEntity> where TEntity : IEntity<TKey>
{
    /// <summary>
    /// Replaces the whole content with the given entities, keyed by keySelector.
    /// </summary>
    void Init(IEnumerable<TEntity> entities, System.Func<TEntity, TKey> keySelector);

    TEntity Upsert(TKey id, TEntity entity);

    TEntity Get(TKey id);

    IEnumerable<TEntity> Query(Expression<System.Func<TEntity, bool>> predicate);

    (IEnumerable<TEntity>, int) Query(System.Func<TEntity, bool> predicate, OrderBy orderBy, int limit);

    void Delete(TKey id);
}
