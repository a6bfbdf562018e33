/*
 * Exposes a generic PostgreSQL repository that keeps each record in a main table plus versioned
 * detail rows and returns results as JObject models. Subclasses supply the connection, the EF
 * context and the mapping between JObject models and entities; this base class runs the Dapper SQL
 * produced by DapperHistorySqlBuilder against them. Writes open a connection, begin a transaction,
 * run their statements in a fixed order and commit, rolling back on any error. Reads join the
 * entity and detail columns into one entity through QueryInternalAsync. Every failure is converted
 * by GetException into a SalException-style error before it leaves the class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Dapper;
using Microsoft.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Implementations.Conditions;
using GarsaTec.Infrastructure;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Implementations;

/// <summary>
/// TEntity owns one current TDetailEntity in Details, and both share the key type TKey; the
/// repository is registered in Autofac under the interface it implements.
/// </summary>
public abstract class BaseCRUDDapperHistoryRepository<TEntity, TDetailEntity, TKey> : 
            ICRUDDapperHistoryRepository<JObject, TEntity, TDetailEntity, TKey>
            where TEntity : class, IHistoryEntity<TDetailEntity, TKey>
            where TDetailEntity : class, IHistoryDetailEntity<TKey>
{
    private ICacheService<TKey, TEntity> _cacheService;
    /// <summary>
    /// Built once in the constructor from the supplied image bytes.
    /// </summary>
    private readonly MetadataReference _metadata;
    /// <summary>
    /// Supplies the table name and whatever else the SQL builder needs; every statement in this
    /// class is generated from it.
    /// </summary>
    private ModelConfig _config;
    
    /// <summary>
    /// Each public operation creates and disposes its own connection, so the implementation should
    /// return a new, unopened connection per call.
    /// </summary>
    public abstract NpgsqlConnection CreateConnection();

    /// <summary>
    /// Used only by InitializeRuntimeAsync to create the table if it does not exist.
    /// </summary>
    public abstract DbContext CreateContext();

    protected abstract TEntity CreateEntity(JObject model);
    
    /// <summary>
    /// The init flag is true when a brand-new record is added and false when UpdateCreateNewAsync
    /// adds a new version to an existing record.
    /// </summary>
    protected abstract TDetailEntity CreateDetailEntity(JObject model, TEntity entity, bool init);

    protected abstract TEntity UpdateEntity(JObject model, TEntity entity);

    protected abstract TDetailEntity UpdateDetailEntity(JObject model, TDetailEntity detailEntity);

    /// <summary>
    /// Called with the models and the entities loaded for the same ids; the base class saves the
    /// entities array afterwards, so changes must be made to those instances.
    /// </summary>
    protected abstract TEntity[] UpdateEntities(JObject[] model, TEntity[] entities);

    /// <summary>
    /// Same contract as UpdateEntities, but each entity's Details must hold a new detail object,
    /// because the base class inserts it as a new row rather than updating it.
    /// </summary>
    protected abstract TEntity[] UpdateCreateEntities(JObject[] models, TEntity[] entities);
    
    protected abstract JObject ToModel(TEntity entity, string[] returnProperties);
    
    protected abstract JObject ToModel(TEntity entity, TDetailEntity detailEntity, string[] returnProperties);

    /// <summary>
    /// The image bytes are turned into a Roslyn metadata reference here.
    /// </summary>
    protected BaseCRUDDapperHistoryRepository(ModelConfig config,
        IEnumerable<byte> image)
    {
        _config = config;
        _metadata = MetadataReference.CreateFromImage(image);
    }

    public async Task InitializeAsync(ContainerBuilder builder)
    {
        try
        {
            // Locking on the builder serializes registration when several repositories are
            // initialized concurrently against the same ContainerBuilder.
            lock (builder) builder.RegisterInstance(this).As<ICRUDDapperHistoryRepository<JObject, TEntity, TDetailEntity, TKey>>();

            await InitializeRuntimeAsync();
        }
        catch (Exception e)
        {
            // The error is logged and rethrown unchanged, so container setup still fails.
            Console.WriteLine("InitializeAsync error => {0}", e);
            throw;
        }
    }

    public async Task InitializeRuntimeAsync()
    {
        await using var context = CreateContext();
        // The context is disposed as soon as the table check finishes; later operations use only
        // Dapper connections.
        await TableInitializer.CreateIfNotExistAsync(context, _config.Table);
    }

    // ===================== ADD ===================== //

    public async Task<JObject> AddAsync(JObject model, string[] returnProperties)
    {
        // A connection with a transaction is needed because the three inserts and updates below
        // must succeed or fail together.
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            TEntity entity = CreateEntity(model);
            
            var (sql, parameters) = DapperHistorySqlBuilder.InsertEntitySql<TEntity, TKey>(_config, entity);
            // ExecuteScalarAsync reads the first value returned by the insert SQL, which becomes
            // the entity's key before the detail row is built from it.
            var id = await connection.ExecuteScalarAsync<TKey>(sql, parameters,transaction);
            entity.Id = id;

            // The detail is created after the key is known, so it can refer to the entity's new
            // Id.
            entity.Details = CreateDetailEntity(model, entity, true);
            
            (sql, parameters) = DapperHistorySqlBuilder.InsertDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
            var detailId = await connection.ExecuteScalarAsync<long>(sql, parameters,transaction);
            entity.Details.DetailId = detailId;
            
            (sql, parameters) = DapperHistorySqlBuilder.UpdateEntityRelationsSql<TEntity, TKey>(_config, entity, entity.Details.DetailId);
            // Last step: the entity row is linked to the detail just inserted; without it the
            // entity would not reference its current version.
            await connection.ExecuteAsync(sql, parameters, transaction);
            
            await transaction.CommitAsync();
            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            // Rolling back discards the entity row if the detail insert or the link fails.
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    // ===================== ADD LIST ===================== //

    public async Task<IEnumerable<JObject>> AddListAsync(JObject[] models, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // All models share one transaction, so a failure on any model rolls back every row
            // added before it; an empty array commits nothing and returns an empty sequence.
            List<TEntity> entities = new List<TEntity>();
            foreach (var model in models)
            {
                TEntity entity = CreateEntity(model);
                
                var (sql, parameters) = DapperHistorySqlBuilder.InsertEntitySql<TEntity, TKey>(_config, entity);
                var id = await connection.ExecuteScalarAsync<TKey>(sql, parameters,transaction);
                entity.Id = id;

                entity.Details = CreateDetailEntity(model, entity, true);
                (sql, parameters) =  DapperHistorySqlBuilder.InsertDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
                var detailId = await connection.ExecuteScalarAsync<long>(sql, parameters,transaction);
                entity.Details.DetailId = detailId;

                (sql, parameters) = DapperHistorySqlBuilder.UpdateEntityRelationsSql<TEntity, TKey>(_config, entity, entity.Details.DetailId);
                await connection.ExecuteAsync(sql, parameters, transaction);
                entities.Add(entity);
            }
            
            await transaction.CommitAsync();
            // The projection is lazy, so ToModel runs only when the caller enumerates the result,
            // after the connection is already disposed; it works only on the entities held in
            // memory.
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    // ===================== GET ALL ===================== //

    public async Task<IEnumerable<JObject>> GetAllAsync(string[] returnProperties = null)
    {
        await using var connection = CreateConnection();
        try
        {
            var sql = DapperHistorySqlBuilder.GetAllSql(_config);
            // Reads run without a transaction, and Dapper opens the closed connection for the
            // query.
            var entities = await QueryInternalAsync(connection, null, sql, null);
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== GET ALL WITH LIMIT ===================== //

    public async Task<IEnumerable<JObject>> GetAllAsync(int limit, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        try
        {
            // Same as the overload above, but the builder receives the row limit.
            var sql = DapperHistorySqlBuilder.GetAllSql(_config, limit);
            var entities = await QueryInternalAsync(connection, null, sql, null);
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== GET LIST ===================== //

    public async Task<IEnumerable<JObject>> GetListAsync(TKey[] ids, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetListSql<TKey>(_config, ids);
            var entities = await QueryInternalAsync(connection, null, sql, parameters);
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== GET ===================== //

    public async Task<JObject> GetAsync(TKey entityId, string[] returnProperties = null)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetSql<TKey>(_config, entityId);
            // Only the first joined row is used; no row means the record is missing and NotFound
            // is raised.
            var entity = (await QueryInternalAsync(connection, null, sql, parameters)).FirstOrDefault();
            if (entity == null)
                throw NotFound();

            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            // The NotFound raised above is also caught here and passed through GetException.
            throw GetException(e);
        }
    }
    
    // ===================== QUERY ===================== //
    
    public async Task<(IEnumerable<JObject>, int)> QueryFilterAsync(ConditionGroup group, OrderBy orderBy,
        int limit, int offset, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        try
        {
            // The page query gets limit and offset, while the count below uses only the
            // conditions, so total is the full number of matches across all pages.
            var entities = await connection.QueryHistoryAsync<TEntity,TDetailEntity,TKey>(_config, group, 
                orderBy, limit, offset, null);
            var total = await connection.QueryHistoryCountAsync(_config, group, null);
            return (entities.Select(x => ToModel(x, returnProperties)),total);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public Task<(IEnumerable<JObject>, int)> QueryFilterAsync(JConditionGroup group, OrderBy orderBy,
        int limit, int offset, string[] returnProperties)
    {
        throw new NotSupportedException();
    }

    public async Task<IEnumerable<JObject>> QuerySqlAsync(string query, string[] returnProperties = null)
    {
        await using var connection = CreateConnection();
        try
        {
            // Placeholders are replaced with quoted table names; for Table "orders", {table}
            // becomes public."orders" and {details} becomes public."orders_details".
            query = query
                .Replace("{table}", "public.\"" + _config.Table + "\"")
                .Replace("{details}", "public.\"" + _config.Table + "_details\"");
            var entities = await connection.QueryAsync(query);
            // Rows come back as dynamic objects, so each one is turned into a JObject and trimmed
            // to returnProperties instead of going through ToModel.
            return entities.Select(x => SyntaxHelper.Transform((JObject)JObject.FromObject(x), returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== UPDATE ===================== //

    public async Task<JObject> UpdateAsync(TKey entityId, JObject model, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetSql<TKey>(_config, entityId);
            // The entity is read inside the same transaction that will write it, so the read and
            // both updates form one unit.
            var entity = (await QueryInternalAsync(connection, transaction, sql, parameters)).FirstOrDefault();
            if (entity == null)
                throw NotFound();
            
            entity = UpdateEntity(model, entity);
            
            (sql, parameters) = DapperHistorySqlBuilder.UpdateEntitySql<TEntity, TKey>(_config, entity);
            await connection.ExecuteAsync(sql, parameters, transaction);
            
            // The existing detail row is overwritten in place, so no new version is kept;
            // UpdateCreateNewAsync is the path that keeps the previous version.
            entity.Details = UpdateDetailEntity(model, entity.Details);
            
            (sql, parameters) = DapperHistorySqlBuilder.UpdateDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
            await connection.ExecuteAsync(sql, parameters, transaction);

            await transaction.CommitAsync();
            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    // ===================== UPDATE LIST ===================== //

    public async Task<IEnumerable<JObject>> UpdateListAsync(TKey[] ids, JObject[] models, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetListSql<TKey>(_config, ids);
            // Records not found for some ids are simply absent from the array, so only the loaded
            // entities are updated.
            var entities = (await QueryInternalAsync(connection, transaction, sql, parameters)).ToArray();
            UpdateEntities(models, entities);
            foreach (var entity in entities)
            {
                (sql, parameters) = DapperHistorySqlBuilder.UpdateEntitySql<TEntity, TKey>(_config, entity);
                await connection.ExecuteAsync(sql, parameters, transaction);
                (sql, parameters) = DapperHistorySqlBuilder.UpdateDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
                await connection.ExecuteAsync(sql, parameters, transaction);
            }
            
            await transaction.CommitAsync();
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    // ===================== UPDATE CREATE  NEW ===================== //
    
    public async Task<JObject> UpdateCreateNewAsync(TKey entityId, 
        JObject model, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetSql<TKey>(_config, entityId);
            var entity = (await QueryInternalAsync(connection, transaction, sql, parameters)).FirstOrDefault();
            if (entity == null)
                throw NotFound();

            entity = UpdateEntity(model, entity);
            
            (sql, parameters) = DapperHistorySqlBuilder.UpdateEntitySql<TEntity, TKey>(_config, entity);
            await connection.ExecuteAsync(sql, parameters, transaction);
            
            // A new detail row is created instead of editing the current one, so the previous
            // version stays stored.
            entity.Details = CreateDetailEntity(model, entity, false);
            
            (sql, parameters) = DapperHistorySqlBuilder.InsertDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
            // The new detail id is stored on the entity and then linked below, making this version
            // the current one.
            var detailId = await connection.ExecuteScalarAsync<long>(sql, parameters,transaction);
            entity.Details.DetailId = detailId;
            
            (sql, parameters) = DapperHistorySqlBuilder.UpdateEntityRelationsSql<TEntity, TKey>(_config, entity, entity.Details.DetailId);
            await connection.ExecuteAsync(sql, parameters, transaction);
            
            await transaction.CommitAsync();
            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    // ===================== UPDATE LIST CREATE NEW ===================== //
    
    public async Task<IEnumerable<JObject>> UpdateListCreateNewAsync(TKey[] ids, 
        JObject[] models, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetListSql<TKey>(_config, ids);
            var entities = (await QueryInternalAsync(connection, transaction, sql, parameters)).ToArray();
            // UpdateCreateEntities must fill each entity's Details with a new detail object,
            // because the loop inserts them as new rows.
            UpdateCreateEntities(models, entities);

            foreach (var entity in entities)
            {
                (sql, parameters) = DapperHistorySqlBuilder.UpdateEntitySql<TEntity, TKey>(_config, entity);
                await connection.ExecuteAsync(sql, parameters, transaction);
                
                (sql, parameters) = DapperHistorySqlBuilder.InsertDetailEntitySql<TDetailEntity, TKey>(_config, entity.Details);
                var detailId = await connection.ExecuteScalarAsync<long>(sql, parameters,transaction);
                entity.Details.DetailId = detailId;
            
                (sql, parameters) = DapperHistorySqlBuilder.UpdateEntityRelationsSql<TEntity, TKey>(_config, entity, entity.Details.DetailId);
                // Each entity is linked to its freshly inserted detail in the same transaction, so
                // all records change version together or not at all.
                await connection.ExecuteAsync(sql, parameters, transaction);
            }
            
            await transaction.CommitAsync();
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }
    
    // ===================== DELETE ===================== //

    public async Task DeleteAsync(TKey entityId)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.DeleteSql<TKey>(_config, entityId);
            // Runs as a single statement with no explicit transaction.
            await connection.ExecuteAsync(sql, parameters);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== DELETE LIST ===================== //

    public async Task DeleteListAsync(TKey[] ids)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.DeleteListSql(_config, ids);
            // commandTimeout is in seconds, allowing 60 seconds for a list delete.
            await connection.ExecuteAsync(sql, parameters,  commandTimeout:60);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }
    
    // ===================== DELETE ALL ===================== //
    
    public async Task DeleteAllAsync()
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.DeleteAllSql(_config);
            await connection.ExecuteAsync(sql, parameters,  commandTimeout:60);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    // ===================== CHANGE ACTIVITY ===================== //

    public async Task<JObject> ChangeActivityAsync(TKey entityId, bool? deleted)
    {
        await using var connection = CreateConnection();
        
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetSql<TKey>(_config, entityId);
            var entity = (await QueryInternalAsync(connection, null, sql, parameters)).FirstOrDefault();
            if (entity is null)
                throw NotFound();
            
            // A null transaction is passed because this single-record change runs as one statement
            // on its own.
            var result = await ChangeActivityInternalAsync(connection, null, entity, deleted);
            
            // Only the key and the two activity flags are returned, not the requested properties.
            return ToModel(result, new[] { "Id", "Enabled", "Deleted" });
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }
    
    // ===================== CHANGE ACTIVITY LIST ===================== //

    public async Task<IEnumerable<JObject>> ChangeActivityListAsync(TKey[] ids, bool? deleted)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetListSql<TKey>(_config, ids);
            // Ids that match no record are skipped, and the flags of the remaining records change
            // inside one transaction.
            var entities = (await QueryInternalAsync(connection, transaction, sql, parameters)).ToArray();
            
            var resultEntities = new List<TEntity>();
            foreach (var entity in entities)
            {
                var result = await ChangeActivityInternalAsync(connection, transaction, entity, deleted);
                resultEntities.Add(result);
            }
            
            await transaction.CommitAsync();
            return resultEntities.Select(x => ToModel(x, new[] { "Id", "Enabled", "Deleted" }));
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();
            throw GetException(e);
        }
    }

    /// <summary>
    /// With deleted null the enabled state is changed; otherwise the deleted flag is set to the
    /// given value. The statement returns the updated row, and only its Enabled and Deleted values
    /// are copied back onto the already-loaded entity, so its other fields and Details stay as
    /// read.
    /// </summary>
    private async Task<TEntity> ChangeActivityInternalAsync(IDbConnection connection, 
        IDbTransaction transaction, TEntity entity, bool? deleted)
    {
        string sql;
        DynamicParameters parameters;

        if (!deleted.HasValue)
            (sql, parameters) = DapperHistorySqlBuilder.ChangeEnabledSql<TEntity,TDetailEntity,TKey>(_config, entity);
        else
            (sql, parameters) = DapperHistorySqlBuilder.ChangeDeletedSql<TEntity,TDetailEntity,TKey>(_config, entity, deleted.Value);

        // QuerySingleAsync throws unless the statement returns exactly one row, and that error
        // goes to the caller's catch block.
        var result = await connection.QuerySingleAsync<TEntity>(sql, parameters, transaction);
        
        entity.Enabled = result.Enabled;
        entity.Deleted = result.Deleted;
        
        return entity;
    }

    // ===================== QUERY INTERNAL ===================== //

    private async Task<IEnumerable<TEntity>> QueryInternalAsync(IDbConnection connection, 
        IDbTransaction transaction, string sql, DynamicParameters parameters)
    {
        // Each result row holds the entity columns followed by the detail columns; Dapper splits
        // them at the DetailId column, so the SQL must select DetailId as the first detail column.
        return (await connection.QueryAsync<TEntity,TDetailEntity,TEntity>(
                    sql,
                    (e, d) =>
                    {
                        // The detail part of the row is attached to its entity, so one entity is
                        // returned per row.
                        e.Details = d;
                        return e;
                    },
                    parameters, transaction, splitOn: "DetailId"))
            ;
    }
    
    /// <summary>
    /// Returns the version of the record selected by the given date, or raises NotFound when the
    /// query returns no row.
    /// </summary>
    public async Task<JObject> GetHistory(TKey entityId, DateTime date, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetHistorySql<TKey>(_config, entityId, date);
            var entity = (await QueryInternalAsync(connection, null, sql, parameters)).FirstOrDefault();
            if (entity == null)
                throw NotFound();

            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }
    
    /// <summary>
    /// Returns one model per row from the history query, each with its own detail version; a record
    /// with no rows gives an empty array.
    /// </summary>
    public async Task<JObject[]> GetHistories(TKey entityId, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        try
        {
            var (sql, parameters) = DapperHistorySqlBuilder.GetHistoryListSql<TKey>(_config, entityId);

            var entities = (await QueryInternalAsync(connection, null, sql, parameters));

            return entities.Select(x => ToModel(x, returnProperties)).ToArray();
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    /// <summary>
    /// Unique-key violations become the entity's Duplicate error, whether they arrive wrapped in an
    /// EF DbUpdateException or directly from Npgsql; any other DbUpdateException is wrapped as a
    /// generic Error.
    /// </summary>
    private static Exception GetException(Exception e)
    {
        if (e is DbUpdateException d)
        {
            return d.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pe 
                ? Duplicate(pe) 
                : Error(e);
        }

        // Dapper raises the driver's exception itself.
        if (e is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } postgres)
            return Duplicate(postgres);

        // SalException instances pass through unchanged, so errors raised on purpose such as
        // NotFound are not wrapped twice.
        return e is SalException ? e : Error(e);
    }
    
    /// <summary>
    /// The error code is built from the entity type name, so for TEntity Order the code is
    /// OrderNotFound.
    /// </summary>
    private static Exception NotFound()
        => SalError.CreateException(typeof(TEntity).Name+"NotFound", "Запись не найдена");

    private static Exception Duplicate(Exception e)
        => SalError.CreateException(typeof(TEntity).Name+"Duplicate", "Запись уже существует ", null, e);

    /// <summary>
    /// The original exception is kept as the inner exception and its message becomes the error
    /// text.
    /// </summary>
    private static SalException Error(Exception e)
        => SalError.CreateException("Error", e.Message, null, e);
}
