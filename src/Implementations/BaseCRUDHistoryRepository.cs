/*
 * Keeps a full in-memory cache of history-tracked entities, loaded from the database at startup,
 * and answers every read from that cache. Writes go through a fresh EF Core DbContext and then
 * refresh the cache. Each entity carries a current Details row and a HistoryDetails collection.
 * Adds and the "create new" updates insert a new detail row, while plain updates edit the existing
 * one. InitializeAsync must run before anything else, because it registers the repository and
 * builds the cache that every other method reads. Derived classes supply the context, entity and
 * detail construction, and JSON projection, and failures are translated by GetException.
 */
using Autofac;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Implementations.Conditions;
using GarsaTec.Infrastructure;
using GarsaTec.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;


namespace GarsaTec.Implementations
{
    /// <summary>
    /// Generic over the entity, its detail row type and its key type; the entity must expose
    /// Details, HistoryDetails, Id, Enabled and Deleted through IHistoryEntity.
    /// </summary>
    public abstract class BaseCRUDHistoryRepository<TEntity, TDetailEntity, TKey> :
        ICRUDHistoryRepository<JObject, TEntity, TKey>, ICacheRepository
        where TEntity : class, IHistoryEntity<TDetailEntity, TKey>
        where TDetailEntity : class, IHistoryDetailEntity
    {
        /// <summary>
        /// The byte sequence is turned into a Roslyn metadata reference, which is later passed to
        /// GenericQuery.CreatePredicate so that compiled text queries can reference the types in
        /// that image.
        /// </summary>
        protected BaseCRUDHistoryRepository(ModelConfig config, IEnumerable<byte> image)
        {
            _config = config;

            _metadata = MetadataReference.CreateFromImage(image);
        }
        #region Initialize

        /// <summary>
        /// Keyed by entity Id and holding entities with both Details and HistoryDetails loaded; it
        /// is null until InitializeRuntimeAsync runs.
        /// </summary>
        private ICacheService<TKey, TEntity> _cacheService;
        private readonly MetadataReference _metadata;
        /// <summary>
        /// Supplies the table definition for TableInitializer and the settings that QuerySimple
        /// filters with.
        /// </summary>
        private ModelConfig _config;

        public abstract DbContext CreateContext();

        public async Task InitializeAsync(ContainerBuilder builder)
        {
            try
            {
                // The lock serialises registration when several repositories share one builder,
                // since registration on the builder happens from concurrently running
                // initialisers; the instance is registered before the cache is loaded.
                lock (builder) builder.RegisterInstance(this).As<ICRUDHistoryRepository<JObject, TEntity, TKey>>();

                await InitializeRuntimeAsync();
            }
            catch (Exception e)
            {
                // Logs the failure and rethrows with the original stack, so a broken repository
                // stops container setup.
                Console.WriteLine("InitializeAsync error => {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Each call replaces the cache with a new empty service and reloads it, so calling it
        /// again discards every previously cached entry.
        /// </summary>
        public async Task InitializeRuntimeAsync()
        {
            _cacheService = new DeadlockCacheService<TKey, TEntity>();

            await using var context = CreateContext();
            // The table has to exist before the load query below runs against it.
            await TableInitializer.CreateIfNotExistAsync(context, _config.Table);
            await InitCacheAsync(context);
        }

        public async Task<IEnumerable<JObject>> InitCacheAsync(DbContext context)
        {
            // Loads the whole table with both navigations, so later history lookups and
            // projections need no database access.
            _cacheService.Init(await context.Set<TEntity>().Include(x => x.Details).Include(x => x.HistoryDetails).ToArrayAsync(), x => x.Id);
            // Projects with null returnProperties; what null selects is decided by the derived
            // ToModel.
            return _cacheService.GetAll().Select(x => ToModel(x, null));
        }

        /// <summary>
        /// Exposes the typed cache through the non-generic ICacheRepository contract.
        /// </summary>
        public ICacheService<object> GetCacheService() => _cacheService;


        #endregion

        #region Add

        /// <summary>
        /// Both inserts run inside one explicit transaction, so an entity is never committed
        /// without its first detail row.
        /// </summary>
        public async Task<JObject> AddAsync(JObject model, string[] returnProperties)
        {
            await using var context = CreateContext();
            await using var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                var entity = CreateEntity(model);

                await context.Set<TEntity>().AddAsync(entity);
                // Saving the entity first populates any database-generated values on it before
                // CreateDetailEntity receives it.
                await context.SaveChangesAsync();

                entity.Details = CreateDetailEntity(model, entity, true);

                await context.Set<TDetailEntity>().AddAsync(entity.Details);
                await context.SaveChangesAsync();

                await transaction.CommitAsync();

                // The cache is touched only after commit, so a rollback leaves the cache matching
                // the database.
                _cacheService.Upsert(entity.Id, entity);

                return ToModel(entity, returnProperties);
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                throw GetException(e);
            }
        }

        protected abstract TEntity CreateEntity(JObject model);
        /// <summary>
        /// The init flag is true when the detail is the first one for a new entity and false when
        /// UpdateCreateNewAsync adds a later one.
        /// </summary>
        protected abstract TDetailEntity CreateDetailEntity(JObject model, TEntity entity, bool init);


        /// <summary>
        /// All models share one transaction, so a failure on the third of five models also rolls
        /// back the first two; each model costs two SaveChanges calls, e.g. three models make six.
        /// </summary>
        public async Task<IEnumerable<JObject>> AddListAsync(JObject[] models, string[] returnProperties)
        {
            await using var context = CreateContext();
            await using var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                var entities = new List<TEntity>();

                foreach (var model in models)
                {
                    var entity = CreateEntity(model);

                    await context.Set<TEntity>().AddAsync(entity);
                    await context.SaveChangesAsync();

                    entity.Details = CreateDetailEntity(model, entity, true);

                    await context.Set<TDetailEntity>().AddAsync(entity.Details);
                    await context.SaveChangesAsync();

                    entities.Add(entity);
                }

                await transaction.CommitAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Upsert(entity.Id, entity);
                }

                // The returned sequence is lazy and keeps the order of models; ToModel runs when
                // the caller enumerates it.
                return entities.Select(x => ToModel(x, returnProperties));
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                throw GetException(e);
            }
        }

        #endregion

        #region Query

        /// <summary>
        /// Served from the cache: ids that are not cached are skipped, results follow cache order
        /// rather than ids order, and repeated ids do not repeat results.
        /// </summary>
        public Task<IEnumerable<JObject>> GetListAsync(TKey[] ids, string[] returnProperties)
        {
            try
            {
                // Where and Select are deferred, so exceptions from ToModel surface during the
                // caller's enumeration, outside this try block and without GetException.
                return Task.FromResult(_cacheService.GetAll()
                    .Where(x => ids.Contains(x.Id))
                    .Select(x => ToModel(x, returnProperties)));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<JObject> GetAsync(TKey entityId, string[] returnProperties = null)
        {
            try
            {
                // Reads only the cache; how a missing id behaves is decided by the cache service's
                // Get.
                return Task.FromResult(ToModel(_cacheService.Get(entityId), returnProperties));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<(IEnumerable<JObject>, int)> QueryFilterAsync(ConditionGroup group, OrderBy orderBy, int limit,
            int offset, string[] returnProperties)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Filters, orders and pages the cached entities through QuerySimple, which returns the
        /// page together with a total count.
        /// </summary>
        public Task<(IEnumerable<JObject>, int)> QueryFilterAsync(JConditionGroup group, OrderBy orderBy, int limit,
            int offset, string[] returnProperties)
        {
            try
            {
                var (entities, total) = _cacheService.GetAll().QuerySimple<TEntity, TKey>(_config, group, orderBy, limit, offset);

                return Task.FromResult((entities.Select(x => ToModel(x, returnProperties)), total));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// The query text is compiled into a predicate on every call, using the metadata reference
        /// built in the constructor, and then evaluated over the cache.
        /// </summary>
        public async Task<(IEnumerable<JObject>, int)> QueryAsync(string query, OrderBy orderBy, int limit,
            string[] returnProperties = null)
        {
            try
            {
                var predicate = await GenericQuery.CreatePredicate<TEntity, TKey>(query, _metadata);

                var (entities, total) = _cacheService.Query(predicate, orderBy, limit);

                return (entities.Select(x => ToModel(x, returnProperties)), total);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Passes no ordering and a limit of 0, and drops the total count; what a zero limit means
        /// is decided by the cache service.
        /// </summary>
        public Task<IEnumerable<JObject>> QueryAsync(Func<TEntity, bool> predicate, string[] returnProperties = null)
        {
            try
            {
                var (entities, total) = _cacheService.Query(predicate, null, 0);

                return Task.FromResult(entities.Select(x => ToModel(x, returnProperties)));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<IEnumerable<JObject>> GetAllAsync(string[] returnProperties = null)
        {
            try
            {
                return Task.FromResult(_cacheService.GetAll().Select(x => ToModel(x, returnProperties)));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        public Task<IEnumerable<JObject>> GetAllAsync(int limit, string[] returnProperties)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads a tracked copy from the database rather than the cache, so EF Core detects the
        /// changes made by UpdateEntity and UpdateDetailEntity; the existing detail row is edited
        /// in place and saved in one SaveChanges call.
        /// </summary>
        public async Task<JObject> UpdateAsync(TKey entityId, JObject model, string[] returnProperties)
        {
            await using var context = CreateContext();
            try
            {
                var entity = await context.Set<TEntity>()
                    .Include(x => x.Details)
                    .Include(x => x.HistoryDetails)
                   .FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                if (entity == null)
                {
                    throw NotFound();
                }

                entity = UpdateEntity(model, entity);
                entity.Details = UpdateDetailEntity(model, entity.Details);

                await context.SaveChangesAsync();

                // The entity returned by Upsert, not the tracked one, is what gets projected.
                entity = _cacheService.Upsert(entityId, entity);

                return ToModel(entity, returnProperties);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Ids with no row are skipped silently; the database order of the loaded entities is not
        /// tied to the order of ids, so pairing models with entities is left to UpdateEntities.
        /// </summary>
        public async Task<IEnumerable<JObject>> UpdateListAsync(TKey[] ids, JObject[] models, string[] returnProperties)
        {
            await using var context = CreateContext();
            try
            {
                var entities = await context.Set<TEntity>()
                   .Include(x => x.Details)
                    .Include(x => x.HistoryDetails)
                   .Where(x => ids.Contains(x.Id))
                   .ToArrayAsync();

                // The returned array is ignored, so UpdateEntities must change the tracked
                // entities it is given.
                UpdateEntities(models, entities);

                await context.SaveChangesAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Upsert(entity.Id, entity);
                }

                return entities.Select(x => ToModel(x, returnProperties));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Same flow as UpdateListAsync, but delegates to UpdateCreateEntities; new detail objects
        /// are inserted only if they are added to the context or reachable from the tracked
        /// entities.
        /// </summary>
        public async Task<IEnumerable<JObject>> UpdateListCreateNewAsync(TKey[] ids, JObject[] models, string[] returnProperties)
        {
            await using var context = CreateContext();
            try
            {
                var entities = await context.Set<TEntity>()
                   .Include(x => x.Details)
                   .Include(x => x.HistoryDetails)
                   .Where(x => ids.Contains(x.Id))
                   .ToArrayAsync();

                UpdateCreateEntities(models, entities);

                await context.SaveChangesAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Upsert(entity.Id, entity);
                }

                return entities.Select(x => ToModel(x, returnProperties));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Unlike UpdateAsync, builds a new detail with init false and inserts it instead of
        /// editing the current one; the previous detail row is not removed here.
        /// </summary>
        public async Task<JObject> UpdateCreateNewAsync(TKey entityId, JObject model, string[] returnProperties)
        {
            await using var context = CreateContext();
            try
            {
                var entity = await context.Set<TEntity>()
                    .Include(x => x.Details)
                    .Include(x => x.HistoryDetails)
                    .FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                if (entity == null)
                {
                    throw NotFound();
                }

                entity = UpdateEntity(model, entity);
                entity.Details = CreateDetailEntity(model, entity, false);

                await context.Set<TDetailEntity>().AddAsync(entity.Details);
                await context.SaveChangesAsync();

                _cacheService.Upsert(entity.Id, entity);

                return ToModel(entity, returnProperties);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }


        #endregion

        #region Delete

        /// <summary>
        /// Loads the entity without navigations, so whether its detail rows go too depends on the
        /// model's delete configuration; the cache entry is removed only after a successful save.
        /// </summary>
        public async Task DeleteAsync(TKey entityId)
        {
            await using var context = CreateContext();
            try
            {
                var entity = await context.Set<TEntity>()
                    .FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                if (entity == null)
                {
                    throw NotFound();
                }

                context.Set<TEntity>().Remove(entity);

                await context.SaveChangesAsync();

                _cacheService.Delete(entity.Id);
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Loads every row into memory before removing them; only entities found in the database
        /// are evicted from the cache.
        /// </summary>
        public async Task DeleteAllAsync()
        {
            await using var context = CreateContext();
            try
            {
                var entities = await context.Set<TEntity>().ToArrayAsync();

                context.Set<TEntity>().RemoveRange(entities);

                await context.SaveChangesAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Delete(entity.Id);
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Unlike DeleteAsync, ids with no row are ignored rather than raising NotFound.
        /// </summary>
        public async Task DeleteListAsync(TKey[] ids)
        {
            await using var context = CreateContext();
            try
            {
                var entities =
                    await context.Set<TEntity>().Where(x => ids.Contains(x.Id)).ToArrayAsync();

                context.Set<TEntity>().RemoveRange(entities);

                await context.SaveChangesAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Delete(entity.Id);
                }
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Returns only Id, Deleted and Active, where Active mirrors Enabled; Details is included
        /// because ChangeActivityInternal writes to it.
        /// </summary>
        public async Task<JObject> ChangeActivityAsync(TKey entityId, bool? deleted)
        {
            await using var context = CreateContext();
            try
            {
                var entity = await context.Set<TEntity>()
                    .Include(x => x.Details)
                    .Include(x => x.HistoryDetails)
                    .FirstOrDefaultAsync(x => x.Id.Equals(entityId));

                if (entity == null)
                {
                    throw NotFound();
                }

                ChangeActivityInternal(entity, deleted);


                await context.SaveChangesAsync();

                _cacheService.Upsert(entity.Id, entity);

                return JObject.FromObject(new
                {
                    Id = entityId,
                    Deleted = entity.Deleted,
                    Active = entity.Enabled
                });
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<JObject>> ChangeActivityListAsync(TKey[] ids, bool? deleted)
        {
            await using var context = CreateContext();
            try
            {
                // Ids with no row are skipped without error.
                var entities= await context.Set<TEntity>()
                    .Include(x => x.Details)
                    .Include(x => x.HistoryDetails)
                    .Where(x => ids.Contains(x.Id)).ToArrayAsync();

                foreach (var entity in entities)
                {
                    ChangeActivityInternal(entity, deleted);
                }

                await context.SaveChangesAsync();

                foreach (var entity in entities)
                {
                    _cacheService.Upsert(entity.Id, entity);
                }
                return entities.Select(x => JObject.FromObject(new
                {
                    Id = x.Id,
                    Active = x.Enabled,
                    Deleted = x.Deleted
                }));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// A non-null deleted sets the Deleted flag and leaves Enabled alone; null toggles Enabled,
        /// e.g. true becomes false and a second call restores true.
        /// </summary>
        private void ChangeActivityInternal(TEntity entity, bool? deleted)
        {
            if (deleted.HasValue)
            {
                entity.Deleted = deleted.Value;
            }
            else
            {
                entity.Enabled = !entity.Enabled;
            }
            // Stamps the current detail with UTC time instead of adding a detail row, so Details
            // must be loaded before this runs.
            entity.Details.Created = DateTime.UtcNow;
        }

        #endregion

        #region History

        /// <summary>
        /// Picks the latest history detail created at or before date: with details at 09:00, 12:00
        /// and 15:00, a date of 13:00 yields the 12:00 one, and 08:00 yields none and raises
        /// NotFound.
        /// </summary>
        public Task<JObject> GetHistory(TKey entityId, DateTime date, string[] returnProperties)
        {
            try
            {
                var entity = _cacheService.Get(entityId);

                // DateTime comparison ignores Kind, and ChangeActivityInternal stamps UTC, so
                // callers should pass UTC values.
                var detail = entity.HistoryDetails.OrderBy(x => x.Created).LastOrDefault(x => x.Created <= date);

                if (detail == null)
                {
                    throw NotFound();
                }
                
                return Task.FromResult(ToModel(entity, detail, returnProperties));
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        /// <summary>
        /// Returns one model per history detail in the collection's own order, without the sorting
        /// GetHistory applies.
        /// </summary>
        public Task<JObject[]> GetHistories(TKey entityId, string[] returnProperties)
        {
            try
            {
                var entity = _cacheService.Get(entityId);

                return Task.FromResult(entity.HistoryDetails.Select(x =>  
                        ToModel(entity, x, returnProperties))
                    .ToArray());
            }
            catch (Exception e)
            {
                throw GetException(e);
            }
        }

        #endregion
        
        #region Common

        /// <summary>
        /// Maps every failure to the repository's error scheme, so callers only see the exceptions
        /// built below.
        /// </summary>
        private static Exception GetException(Exception e)
        {
            switch (e)
            {
                // A Postgres unique-key violation wrapped in a DbUpdateException becomes a
                // Duplicate error.
                case DbUpdateException dbUpdateException
                    when dbUpdateException.InnerException is Npgsql.PostgresException postgresException
                         && postgresException.SqlState == Npgsql.PostgresErrorCodes.UniqueViolation:
                    {
                        return Duplicate(postgresException);
                    }
                default:
                    {
                        switch (e)
                        {
                            // Exceptions that are already SalException, such as ones built by
                            // NotFound inside a try block, pass through without being wrapped a
                            // second time.
                            case SalException:
                                return e;
                            
                            default:
                                // Any other exception is wrapped with a generic code, keeping its
                                // message and the original as inner exception.
                                return Error(e);
                        }
                    }
            }
        }

        #endregion

        #region Utils

        protected abstract TEntity UpdateEntity(JObject model, TEntity entity);

        protected abstract TDetailEntity UpdateDetailEntity(JObject model, TDetailEntity detailEntity);

        /// <summary>
        /// Receives every loaded entity at once; the caller ignores the result, so changes must be
        /// made on the passed instances.
        /// </summary>
        protected abstract TEntity[] UpdateEntities(JObject[] model, TEntity[] entities);
        protected abstract TEntity[] UpdateCreateEntities(JObject[] models, TEntity[] entities);

        #endregion

        /// <summary>
        /// Projects an entity, with returnProperties choosing what to include, and serves every
        /// read and write method's response.
        /// </summary>
        protected abstract JObject ToModel(TEntity entity, string[] returnProperties);
        /// <summary>
        /// Projects the entity as of a given history detail, used by GetHistory and GetHistories.
        /// </summary>
        protected abstract JObject ToModel(TEntity entity, TDetailEntity detailEntity, string[] returnProperties);

        #region Exception

        /// <summary>
        /// The error code is the entity type name plus a suffix, e.g. an entity type named Order
        /// gives "OrderNotFound".
        /// </summary>
        private static Exception NotFound() => SalError.CreateException(typeof(TEntity).Name + "NotFound", "Запись не найдена");

        /// <summary>
        /// Keeps the Postgres exception as the inner exception so the violated constraint stays
        /// visible.
        /// </summary>
        private static Exception Duplicate(Exception e) => SalError.CreateException(typeof(TEntity).Name + "Duplicate", "Запись уже существует ", null, e);

        private static SalException Error(Exception e) => SalError.CreateException( "Error", e.Message, null, e);

        #endregion
    }
}
