/*
 * Base for PostgreSQL repositories of one entity type. Subclasses supply the connection, the
 * DbContext and the hooks that turn JObject models into entities and back. Each call opens its own
 * NpgsqlConnection and runs SQL that DapperSqlBuilder builds from the ModelConfig. InitializeAsync
 * must run first: it registers the instance in Autofac and creates the table if it is missing.
 * Inserts and list updates run in a transaction that is rolled back on failure; single updates and
 * deletes run without one. Every failure goes through GetException, so callers only see Duplicate,
 * SalException or wrapped Error exceptions.
 */
using Autofac;
using Dapper;
using Microsoft.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.API;
using SAL.Infrastructure;
using GarsaTec.Syntax.Common;
using GarsaTec.Definitions;
using GarsaTec.Implementations.Conditions;
using GarsaTec.Infrastructure;
using GarsaTec.Settings;

namespace GarsaTec.Implementations;

public abstract class BaseCRUDDapperSimpleRepository<TEntity, TKey> : ICRUDDapperSimpleRepository<JObject, TEntity, TKey>
    where TEntity : class, IEntity<TKey>
{
    private readonly MetadataReference _metadata;
    private readonly ModelConfig _config;

    private ICacheService<TKey, TEntity> _cacheService;

    public abstract DbContext CreateContext();

    public abstract NpgsqlConnection CreateConnection();

    protected abstract TEntity CreateEntity(JObject model);

    /// <summary>
    /// UpdateAsync ignores the return value, so implementations must change the passed entity in
    /// place.
    /// </summary>
    protected abstract TEntity UpdateEntity(JObject model, TEntity entity);

    /// <summary>
    /// The entities arrive in the order the read query returned them; pairing them with models is
    /// left to the implementation, and the return value is ignored as well.
    /// </summary>
    protected abstract TEntity[] UpdateEntities(JObject[] model, TEntity[] entities);

    /// <summary>
    /// Builds the outgoing JObject, limited by returnProperties; every read and write method
    /// returns its data through this hook.
    /// </summary>
    protected abstract JObject ToModel(TEntity entity, string[] returnProperties);


    protected BaseCRUDDapperSimpleRepository(ModelConfig config, IEnumerable<byte> image)
    {
        _config = config;
        // Builds a Roslyn metadata reference from the raw assembly image bytes.
        _metadata = MetadataReference.CreateFromImage(image);
    }

    public async Task InitializeAsync(ContainerBuilder builder)
    {
        try
        {
            // The lock serialises registrations from concurrent callers that share one builder;
            // registration happens before the table check, so a table failure still leaves the
            // instance registered.
            lock (builder) builder.RegisterInstance(this).As<ICRUDDapperSimpleRepository<JObject, TEntity, TKey>>();
            await InitializeRuntimeAsync();
        }
        catch (Exception e)
        {
            // Logged to the console and rethrown with `throw;`, which keeps the original stack
            // trace.
            Console.WriteLine("InitializeAsync error => {0}", e);
            throw;
        }
    }

    public async Task InitializeRuntimeAsync()
    {
        await using var context = CreateContext();
        // Uses the EF context only to create the configured table when it does not exist; all data
        // access afterwards goes through Dapper.
        await TableInitializer.CreateIfNotExistAsync(context, _config.Table);
    }


    public async Task<JObject> AddAsync(JObject model, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        // The connection is opened explicitly because a transaction can only begin on an open
        // connection.
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();


        try
        {
            var entity = CreateEntity(model);
            var data = DapperSqlBuilder.ToInsertData(_config, entity);
            // The insert SQL returns the generated key as a scalar. Assigning it to Id lets the
            // returned model carry the new key.
            var result = await connection.ExecuteScalarAsync<TKey>(data.Sql, data.Parameters, transaction);

            entity.Id = result;
            await transaction.CommitAsync();

            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            // Rolls back before mapping the error, so a failed insert leaves no row.
            await transaction.RollbackAsync();

            throw GetException(e);
        }
    }

    /// <summary>
    /// Inserts row by row in one transaction: with three models and a failing second insert, the
    /// rollback removes the first row too.
    /// </summary>
    public async Task<IEnumerable<JObject>> AddListAsync(JObject[] models, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var entities = new List<TEntity>();
            foreach (var model in models)
            {
                var entity = CreateEntity(model);
                var data = DapperSqlBuilder.ToInsertData(_config, entity);
                var result = await connection.ExecuteScalarAsync<TKey>(data.Sql, data.Parameters, transaction);

                entity.Id = result;
                entities.Add(entity);
            }

            await transaction.CommitAsync();

            // The projection is deferred. ToModel runs when the caller enumerates, using entities
            // already in memory after the connection is disposed.
            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync();

            throw GetException(e);
        }
    }

    public async Task<IEnumerable<JObject>> GetListAsync(TKey[] ids, string[] returnProperties)
    {
        // Not opened here; Dapper opens and closes a closed connection around the query.
        await using var connection = CreateConnection();

        try
        {
            var data = DapperSqlBuilder.ToReadListData(_config, ids);
            // Ids without a matching row are simply absent from the returned sequence.
            var entities = await connection.QueryAsync<TEntity>(data.Sql, data.Parameters) ?? throw NotFound();

            return entities.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task<JObject> GetAsync(TKey entityId, string[] returnProperties)
    {
        await using var connection = CreateConnection();

        try
        {
            var data = DapperSqlBuilder.ToReadData(_config, entityId);
            // No row throws NotFound inside the try, so it also passes through GetException.
            var entity = await connection.QueryFirstOrDefaultAsync<TEntity>(data.Sql, data.Parameters) ?? throw NotFound();

            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task<IEnumerable<JObject>> QuerySqlAsync(string query, string[] returnProperties = null)
    {
        await using var connection = CreateConnection();
        try
        {
            // Replaces the whole, case-sensitive word "table" with the quoted table name in the
            // public schema. With Table "Orders", "select * from table" becomes select * from
            // public."Orders". "mytable", "table_x" and "TABLE" stay unchanged.
            query = System.Text.RegularExpressions.Regex.Replace(query, @"\btable\b", "public.\"" + _config.Table + "\"");
            var data = await connection.QueryAsync(query);

            return data
                .Select(x =>
                {
                    // Each Dapper dynamic row becomes a JObject, then passes through
                    // SyntaxHelper.Transform with returnProperties, which may be null.
                    return SyntaxHelper.Transform((JObject)JObject.FromObject(x), returnProperties);
                });
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public Task<(IEnumerable<JObject> Items, int Count)> QueryFilterAsync(JConditionGroup group, OrderBy orderBy, int limit,
        int offset, string[] returnProperties)
    {
        // Only the ConditionGroup overload is implemented; this one always throws
        // NotSupportedException.
        throw new NotSupportedException();
    }

    public async Task<(IEnumerable<JObject> Items, int Count)> QueryFilterAsync(ConditionGroup group, OrderBy orderBy, int limit,
        int offset, string[] returnProperties)
    {
        await using var connection = CreateConnection();

        try
        {
            // Two round trips: the page of entities honours orderBy, limit and offset, and the
            // count uses only the filter. With limit 10 and offset 20, up to 10 items come back
            // along with the total number of matching rows.
            var entities = await connection.QuerySimpleAsync<TEntity, TKey>(_config, group, orderBy, limit, offset)
                .ConfigureAwait(false);
            var counter = await connection.QuerySimpleCountAsync(_config, group).ConfigureAwait(false);

            return (entities.Select(x => ToModel(x, returnProperties)), counter);
        }
        catch (Exception exception)
        {
            throw GetException(exception);
        }
    }

    public async Task<IEnumerable<JObject>> GetAllAsync(string[] returnProperties)
    {
        await using var connection = CreateConnection();

        try
        {
            // This builder returns bare SQL without parameters, so it is passed straight to
            // QueryAsync.
            var query = DapperSqlBuilder.ToReadAllData(_config);
            var data = await connection.QueryAsync<TEntity>(query);

            return data.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task<IEnumerable<JObject>> GetAllAsync(int limit, string[] returnProperties)
    {
        await using var connection = CreateConnection();

        try
        {
            var query = DapperSqlBuilder.ToReadAllData(_config, limit);
            var data = await connection.QueryAsync<TEntity>(query);

            return data.Select(x => ToModel(x, returnProperties));
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task<JObject> UpdateAsync(TKey entityId, JObject model, string[] returnProperties)
    {
        await using var connection = CreateConnection();

        try
        {
            var query = DapperSqlBuilder.ToReadData(_config, entityId);
            // Loads the stored entity first, so a missing id raises NotFound before any write is
            // attempted.
            var entity = await connection.QueryFirstOrDefaultAsync<TEntity>(query.Sql, query.Parameters) ?? throw NotFound();

            UpdateEntity(model, entity);

            var data = DapperSqlBuilder.ToUpdateData(_config, entity);
            // Writes the whole modified entity back; no transaction spans the read and this write.
            await connection.ExecuteAsync(data.Sql, data.Parameters);

            return ToModel(entity, returnProperties);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task<IEnumerable<JObject>> UpdateListAsync(TKey[] ids, JObject[] models, string[] returnProperties)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var query = DapperSqlBuilder.ToReadListData(_config, ids);
            // ToArray makes UpdateEntities change the same instances that are then written and
            // returned.
            var entities = (await connection.QueryAsync<TEntity>(query.Sql, query.Parameters) ?? throw NotFound()).ToArray();

            UpdateEntities(models, entities);
            foreach (var entity in entities)
            {
                var data = DapperSqlBuilder.ToUpdateData(_config, entity);
                // Each update runs inside the transaction, so one failing row rolls back every row
                // in the list.
                await connection.ExecuteAsync(data.Sql, data.Parameters, transaction);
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

    public async Task DeleteAsync(TKey entityId)
    {
        await using var connection = CreateConnection();

        try
        {
            var data = DapperSqlBuilder.ToDeleteData(_config, entityId);
            // No existence check precedes the delete.
            await connection.ExecuteAsync(data.Sql, data.Parameters);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task DeleteAllAsync()
    {
        await using var connection = CreateConnection();

        try
        {
            var data = DapperSqlBuilder.ToDeleteAllData(_config);
            // Allows 60 seconds for a delete over the whole table; the SQL has no parameters.
            await connection.ExecuteAsync(data.Sql, commandTimeout: 60);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    public async Task DeleteListAsync(TKey[] ids)
    {
        await using var connection = CreateConnection();

        try
        {
            var data = DapperSqlBuilder.ToDeleteListData(_config, ids);
            // Uses the same 60-second timeout for deletes by a list of ids.
            await connection.ExecuteAsync(data.Sql, data.Parameters, commandTimeout: 60);
        }
        catch (Exception e)
        {
            throw GetException(e);
        }
    }

    #region Exceptions

    private static Exception GetException(Exception e)
    {
        // EF wraps database errors in DbUpdateException, so its inner exception is checked. Dapper
        // calls throw PostgresException directly. A unique violation from either path becomes
        // Duplicate.
        if ((e is DbUpdateException value ? value.InnerException : e) is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } postgres)
            return Duplicate(postgres);

        else if (e is SalException)
            return e;

        else
            return Error(e);
    }


    /// <summary>
    /// The code is built from the entity type name, e.g. "OrderNotFound" for an entity class Order.
    /// </summary>
    private static Exception NotFound()
        => SalError.CreateException($"{typeof(TEntity).Name}NotFound", $"Запись не найдена");

    private static Exception Duplicate(Exception e)
        => SalError.CreateException($"{typeof(TEntity).Name}Duplicate", $"Запись уже существует ", e);

    /// <summary>
    /// Uses the generic code "Error", keeping the original message and exception as inner.
    /// </summary>
    private static SalException Error(Exception e)
        => SalError.CreateException("Error", e.Message, null, e);

    #endregion
}
