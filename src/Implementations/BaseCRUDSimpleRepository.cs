/*
 * Serves create, read, update and delete operations for one entity type through Entity Framework
 * Core, exchanging data as JSON objects and keeping an in-memory cache of the table.
 * Initialization registers the repository in an Autofac builder, creates the table if it is
 * missing and loads every row into the cache. Every read method answers from the cache alone,
 * while the write methods save to the database first and then copy the saved or removed entities
 * into the cache. Subclasses supply the DbContext and the conversions between JObject models and
 * entities. Failures are turned into SalException values, and a Postgres unique violation becomes
 * a duplicate error named after the entity type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Npgsql;
using GarsaTec.Definitions;
using GarsaTec.Implementations.Conditions;
using GarsaTec.Infrastructure;
using GarsaTec.Settings;

namespace GarsaTec.Implementations
{
    public abstract class BaseCRUDSimpleRepository<TEntity, TKey> : ICRUDSimpleRepository<JObject, TEntity, TKey>, IRegisteredRepository, ICacheRepository
        where TEntity : class, IEntity<TKey>
    {
        private readonly ModelConfig _config;

        /// <summary>
        /// Roslyn metadata reference built from the assembly image given to the constructor;
        /// QueryAsync passes it to GenericQuery when it turns query text into a predicate.
        /// </summary>
        private readonly Microsoft.CodeAnalysis.MetadataReference _metadata;
        /// <summary>
        /// Null until InitializeRuntimeAsync runs, so every read or write needs initialization
        /// first; each later initialization replaces it with a new, freshly loaded cache.
        /// </summary>
        private ICacheService<TKey, TEntity> _cacheService;

        protected BaseCRUDSimpleRepository(ModelConfig config, System.Collections.Generic.IEnumerable<byte> image)
        {
            _config = config;
            _metadata = Microsoft.CodeAnalysis.MetadataReference.CreateFromImage(image);
        }

        public async Task InitializeAsync(ContainerBuilder builder)
        {
            // Registering under the repository interface makes the container resolve this same
            // instance; the lock keeps registrations apart among callers that lock the same
            // builder.
            lock (builder) builder.RegisterInstance(this).As<ICRUDSimpleRepository<JObject, TEntity, TKey>>();

            await InitializeRuntimeAsync();
        }

        /// <summary>
        /// The table must exist before InitCacheAsync reads it, hence the order; calling this again
        /// discards the old cache and reloads it from the database.
        /// </summary>
        public async Task InitializeRuntimeAsync()
        {
            _cacheService = new DeadlockCacheService<TKey, TEntity>();

            await using var context = CreateContext();
            {
                await TableInitializer.CreateIfNotExistAsync(context, _config.Table);
                await InitCacheAsync(context);
            }
        }

        public async Task<System.Collections.Generic.IEnumerable<JObject>> InitCacheAsync(DbContext context)
        {
            // Loads the whole table in one query and keys each entity by its Id.
            _cacheService.Init(await context.Set<TEntity>().ToArrayAsync(), x => x.Id);
            // The projection is lazy, so ToModel runs only when a caller enumerates it;
            // InitializeRuntimeAsync ignores the result.
            return _cacheService.GetAll().Select(x => ToModel(x, null));
        }

        public ICacheService<object> GetCacheService() => _cacheService;

        public async Task<JObject> AddAsync(JObject model, string[]? returnProperties)
        {
            await using var context = CreateContext();
            {
                await using var transaction = await context.Database.BeginTransactionAsync();
                try
                {
                    var entity = CreateEntity(model);
                    await context.Set<TEntity>().AddAsync(entity);
                    // SaveChangesAsync fills in database-generated keys, so entity.Id is read only
                    // after it.
                    await context.SaveChangesAsync();

                    await transaction.CommitAsync();

                    // The cache changes only after a successful commit, so a failed save or commit
                    // leaves it untouched.
                    _cacheService.Upsert(entity.Id, entity);
                    return ToModel(entity, returnProperties);
                }
                catch (Exception e)
                {
                    await transaction.RollbackAsync();
                    throw GetException(e);
                }
            }
        }

        public async Task<System.Collections.Generic.IEnumerable<JObject>> AddListAsync(JObject[] models,string[]? returnProperties)
        {
            await using var context = CreateContext();
            {
                await using var transaction = await context.Database.BeginTransactionAsync();
                try
                {
                    // If CreateEntity throws for any model, nothing has been added and the
                    // transaction is rolled back.
                    var entities = models.Select(CreateEntity).ToArray();

                    await context.Set<TEntity>().AddRangeAsync(entities);
                    await context.SaveChangesAsync();

                    await transaction.CommitAsync();

                    // Same commit-then-cache order as AddAsync, one upsert per saved entity.
                    foreach (var entity in entities)
                    {
                        _cacheService.Upsert(entity.Id, entity);
                    }
                    return entities.Select(x => ToModel(x, returnProperties));
                }
                catch (Exception e)
                {
                    await transaction.RollbackAsync();
                    throw GetException(e);
                }
            }
        }

        public Task<System.Collections.Generic.IEnumerable<JObject>> GetListAsync(TKey[] ids, string[]? returnProperties)
        {
            try
            {
                // Ids with no cached entity are skipped, and results follow the cache's order
                // rather than the order of ids; a repeated id still yields one result.
                return Task.FromResult(_cacheService.GetAll()
                    .Where(x => ids.Contains(x.Id ))
                    .Select(x => ToModel(x, returnProperties)));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<JObject> GetAsync(TKey entityId, string[]? returnProperties)
        {
            try
            {
                var entity = _cacheService.Get(entityId);
                return Task.FromResult(ToModel(entity, returnProperties));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<System.Collections.Generic.IEnumerable<JObject>> GetAllAsync(string[]? returnProperties)
        {
            try
            {
                var list = _cacheService
                    .GetAll()
                    .Select(x => ToModel(x, returnProperties));

                return Task.FromResult(list);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<System.Collections.Generic.IEnumerable<JObject>> GetAllAsync(int limit, string[]? returnProperties)
        {
            try
            {
                var list = _cacheService
                    .GetAll()
                    .Take(limit)
                    .Select(x => ToModel(x, returnProperties));

                return Task.FromResult(list);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public async Task<(System.Collections.Generic.IEnumerable<JObject> list, int table_row_count)> QueryAsync(string query, OrderBy? orderBy, int limit,
            string[]? returnProperties)
        {
            try
            {
                // The text query becomes a predicate over TEntity; the cache then applies it with
                // the ordering and limit and also reports a total row count.
                var predicate = await GenericQuery.CreatePredicate<TEntity, TKey>(query, _metadata);

                var (list, table_row_count) = _cacheService.Query(predicate, orderBy, limit);


                return (list.Select(x => ToModel(x, returnProperties)), table_row_count);
            }


            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<System.Collections.Generic.IEnumerable<JObject>> QueryAsync(Func<TEntity, bool> predicate, string[]? returnProperties)
        {
            try
            {
                // Only the list is used; the count from the cache query is discarded.
                var (list, _) = _cacheService.Query(predicate, null, 0);

                return Task.FromResult(list.Select(x => ToModel(x, returnProperties)));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }


        public Task<(System.Collections.Generic.IEnumerable<JObject> list, int table_row_count)> QueryFilterAsync(JConditionGroup group, OrderBy? orderBy,
            int limit,
            int offset,
            string[]? returnProperties)
        {
            try
            {
                // The cache contents are copied to an array first, and QuerySimple filters that
                // copy using the model config, condition group, ordering, limit and offset,
                // returning one page and a count.
                var (list, count) = _cacheService.GetAll().ToArray().QuerySimple<TEntity, TKey>(_config, group, orderBy, limit, offset);


                return Task.FromResult((list.Select(x => ToModel(x, returnProperties)), count));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public async Task<JObject> UpdateAsync(TKey entityId, JObject model, string[]? returnProperties)
        {
            try
            {
                await using var context = CreateContext();
                {

                    // Reads from the database rather than the cache, so the update applies to the
                    // stored row, which the context then tracks.
                    var entity = await context.Set<TEntity>().FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                    if (entity == null)
                    {
                        // NotFound builds a SalException, so the catch below passes it through
                        // GetException unchanged.
                        throw NotFound();
                    }


                    // UpdateEntity changes the tracked entity in place, and SaveChangesAsync
                    // writes those changes; its return value is not used.
                    UpdateEntity(model, entity);
                    await context.SaveChangesAsync();

                    // The returned model is built from whatever the cache's upsert hands back.
                    entity = _cacheService.Upsert(entityId, entity);

                    return ToModel(entity, returnProperties);
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public async Task<System.Collections.Generic.IEnumerable<JObject>> UpdateListAsync(TKey[] ids,JObject[] models,string[]? returnProperties)
        {
            try
            {
                await using var context = CreateContext();
                {

                    // Ids with no stored row are ignored, and the array follows database order, so
                    // how models pair with entities is left to UpdateEntities.
                    var entities = await context.Set<TEntity>().Where(x => ids.Contains(x.Id)).ToArrayAsync();


                    UpdateEntities(models, entities);
                    await context.SaveChangesAsync();

                    foreach (var entity in entities)
                    {
                        _cacheService.Upsert(entity.Id, entity);
                    }

                    return entities.Select(x => ToModel(x, returnProperties));
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }


        public async Task DeleteAsync(TKey entityId)
        {
            try
            {
                await using var context = CreateContext();
                {

                    var entity = await context.Set<TEntity>().FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                    if (entity == null)
                    {
                        throw NotFound();
                    }

                    context.Set<TEntity>().Remove(entity);
                    await context.SaveChangesAsync();

                    // The cache entry is removed only after the database delete has been saved.
                    _cacheService.Delete(entity.Id);
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }
        
        public async Task DeleteAllAsync()
        {
            try
            {
                await using var context = CreateContext();
                {
                    // Every row is loaded so that it can be removed and its Id dropped from the
                    // cache afterwards.
                    var entities = await context.Set<TEntity>().ToArrayAsync();


                    context.Set<TEntity>().RemoveRange(entities);
                    await context.SaveChangesAsync();

                    foreach (var entity in entities)
                    {
                        _cacheService.Delete(entity.Id);
                    }
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public async Task DeleteListAsync(TKey[] ids)
        {
            try
            {
                await using var context = CreateContext();
                {
                    // Unknown ids are ignored rather than reported, unlike DeleteAsync.
                    var entities = await context.Set<TEntity>().Where(x=>ids.Contains(x.Id)).ToArrayAsync();


                    context.Set<TEntity>().RemoveRange(entities);
                    await context.SaveChangesAsync();

                    foreach (var entity in entities)
                    {
                        _cacheService.Delete(entity.Id);
                    }
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }



        /// <summary>
        /// Each operation creates and disposes its own context through this method.
        /// </summary>
        public abstract DbContext CreateContext();
        protected abstract TEntity CreateEntity(JObject model);
        protected abstract TEntity UpdateEntity(JObject model, TEntity entity);
        /// <summary>
        /// Receives the models and the loaded entities as separate arrays; matching each model to
        /// its entity is up to the implementation.
        /// </summary>
        protected abstract TEntity[] UpdateEntities(JObject[] model,TEntity[] entities);
        /// <summary>
        /// A null returnProperties is what InitCacheAsync passes for the cache-load models.
        /// </summary>
        protected abstract JObject ToModel(TEntity entity, string[]? returnProperties);



        /// <summary>
        /// Maps any failure to the exception that gets thrown: a DbUpdateException caused by a
        /// Postgres unique violation becomes Duplicate, any other DbUpdateException or unknown
        /// exception becomes the generic Error, and an existing SalException is returned as is.
        /// </summary>
        private static Exception GetException(Exception e)
        {
            switch (e)
            {
                case DbUpdateException ex:
                {
                    if (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } postgresException)
                        return Duplicate(postgresException);

                    return Error(e);
                }

                case SAL.API.SalException ex:
                    return ex;

                default:

                    return Error(e);
            }
        }

        private static Exception NotFound()
        {
            // The error code joins the entity type name with "NotFound", so an entity class called
            // Order gives "OrderNotFound".
            return SAL.API.SalError.CreateException(typeof(TEntity).Name + nameof(NotFound), "Запись не найдена");
        }

        private static Exception Duplicate(Exception e)
        {
            // Code is built the same way, giving for example "OrderDuplicate", and keeps the
            // PostgresException as the inner exception.
            return SAL.API.SalError.CreateException(typeof(TEntity).Name + nameof(Duplicate), "Запись уже существует ",
                inner_exception: e);
        }

        private static SAL.API.SalException Error(Exception e)
        {
            // Uses the fixed code "Error" and copies the message of the caught exception, keeping
            // that exception as the inner one.
            return SAL.API.SalError.CreateException("Error", e.Message, inner_exception: e);
        }
    }
}
