/*
 * Builds PostgreSQL statement text and Dapper parameters for an entity table and its companion
 * "<Table>_details" table, where each entity row points at one details row through DetailId. The
 * insert and update builders reflect over the entity's properties through SetInsertProperties or
 * SetUpdateProperties, and GetNameValue casts JObject and JArray values to json. The read builders
 * join the two tables and alias the key as Id. The order of calls follows from the keys: the
 * details insert needs the entity key, and returns the DetailId that UpdateEntityRelationsSql
 * writes back. Nothing here runs SQL; callers execute the returned pair.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using System.Reflection;

namespace GarsaTec.Infrastructure;

public static class DapperHistorySqlBuilder
{
    
    /// <summary>
    /// When config.Identity is true the key column is left out so the database can generate it, and
    /// RETURNING still hands the key back to the caller.
    /// </summary>
    public static (string sql, DynamicParameters param) InsertEntitySql<TEntity, TKey>(this ModelConfig config, TEntity entity) where TEntity : IEntity<TKey>
    {
        // Id is added separately under config.KeyName, and DetailId is set later by
        // UpdateEntityRelationsSql. For an entity with Name and Created, the columns are
        // Name,Created and the values are @Name,@Created.
        var skip = new string[] { "Id", "DetailId", "Details", "HistoryDetails" };

        (List<string> columns, List<string> values, DynamicParameters param) = entity.SetInsertProperties(skip);

        if (!config.Identity)
        {
            columns.Add(config.KeyName);
            values.Add($"@{config.KeyName}");
            // The ?? "" gives Dapper a non-null parameter name even if KeyName is null.
            param.Add(config.KeyName ?? "", entity.Id);
        }

        var sql = $"INSERT INTO public.\"{config.Table}\" ({columns.Join()}) VALUES ({values.Join()}) RETURNING {config.KeyName}";
        
        return (sql, param);
    }

    /// <summary>
    /// The details row is linked to its entity by the column that SyntaxHelper.Id(config) names,
    /// filled from EntityId, so the entity row must already exist; RETURNING DetailId supplies the
    /// foreignKey for UpdateEntityRelationsSql.
    /// </summary>
    public static (string sql, DynamicParameters param) InsertDetailEntitySql<TDetailEntity, TKey>(this ModelConfig config, TDetailEntity entity) where TDetailEntity : IHistoryDetailEntity<TKey>
    {
        var skip = new string[] { "DetailId", "EntityId" };

        (List<string> columns, List<string> values, DynamicParameters param) = entity.SetInsertProperties(skip);

        columns.Add(SyntaxHelper.Id(config));
        values.Add($"@{SyntaxHelper.Id(config)}");
        param.Add(SyntaxHelper.Id(config) ?? "", entity.EntityId);

        var sql = $"INSERT INTO public.\"{config.Table}_details\" ({columns.Join()}) VALUES ({values.Join()}) RETURNING DetailId";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) UpdateEntitySql<TEntity, TKey>(this ModelConfig config, TEntity entity) where TEntity : IEntity<TKey>
    {
        // Enabled is changed only through ChangeEnabledSql, and Created is never rewritten by an
        // update.
        var skip = new string[] { "Id", "DetailId", "Enabled", "Created", "Details", "HistoryDetails" };
        (List<string> columns, DynamicParameters param) = entity.SetUpdateProperties(skip);

        // Because Id is in the skip list, no property parameter shares the name Id.
        param.Add("Id", entity.Id);

        var sql = $"UPDATE public.\"{config.Table}\" SET {columns.Join()} WHERE {config.KeyName}=@Id";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) UpdateDetailEntitySql<TDetailEntity, TKey>(this ModelConfig config, TDetailEntity entity) where TDetailEntity : IHistoryDetailEntity<TKey>
    {
        var skip = new string[] { "DetailId", "EntityId" };
        (List<string> columns, DynamicParameters param) = entity.SetUpdateProperties(skip);

        // The row is matched on DetailId, which is skipped from the SET list, so the key itself is
        // never rewritten.
        param.Add("Id", entity.DetailId);

        var sql = $"UPDATE public.\"{config.Table}_details\" SET {columns.Join()} WHERE DetailId=@Id";

        return (sql, param);
    }

    /// <summary>
    /// Points the entity row at the details row whose DetailId is foreignKey, making that version
    /// the current one that the joined reads return.
    /// </summary>
    public static (string sql, DynamicParameters param) UpdateEntityRelationsSql<TEntity, TKey>(this ModelConfig config, TEntity entity, long foreignKey) where TEntity : IEntity<TKey>
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("DetailId", foreignKey);

        param.Add("Id", entity.Id);

        var sql = $"UPDATE public.\"{config.Table}\" SET DetailId = @DetailId WHERE {config.KeyName}=@Id";

        return (sql, param);
    }

    public static string GetAllSql(this ModelConfig config)
    {
        // Aliasing KeyName as Id and the SyntaxHelper.Id column as EntityId lets the mapped
        // objects get both keys whatever the real column names are. The inner join leaves out
        // entities whose DetailId matches no details row.
        return $@"SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* 
                        FROM public.""{config.Table}"" as E 
                        JOIN public.""{config.Table}_details"" ED on ED.detailid = E.detailid";
    }

    public static string GetAllSql(this ModelConfig config, int limit)
    {
        // limit is an int, so interpolating it yields only a number. There is no ORDER BY, so
        // which rows come back is up to the database.
        return $@"SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* 
                        FROM public.""{config.Table}"" as E 
                        JOIN public.""{config.Table}_details"" ED on ED.detailid = E.detailid LIMIT {limit}";
    }

    public static (string sql, DynamicParameters param) GetListSql<TKey>(this ModelConfig config, TKey[] ids)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Ids", ids);

        // ANY (@Ids) matches any key in the array, and an empty array matches no rows.
        var sql = $@"SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* FROM public.""{config.Table}"" as E 
                         JOIN public.""{config.Table}_details"" ED on ED.detailid = E.detailid
                         WHERE {config.KeyName} = ANY (@Ids)";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) GetSql<TKey>(this ModelConfig config, TKey key)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Id", key);

        var sql = $@"SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* FROM public.""{config.Table}"" as E 
                         JOIN public.""{config.Table}_details"" ED on ED.detailid = E.detailid
                         WHERE {config.KeyName} = @Id";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) DeleteSql<TKey>(this ModelConfig config, TKey key)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Id", key);

        // The statement touches only the entity table, not <Table>_details.
        var sql = $@"DELETE FROM public.""{config.Table}""
                         WHERE {config.KeyName} = @Id";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) DeleteListSql<TKey>(this ModelConfig config, IEnumerable<TKey> ids)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Ids", ids);

        // It works like GetListSql's filter, but it deletes the matching rows and takes any
        // IEnumerable of keys.
        var sql = $@"DELETE FROM public.""{config.Table}"" as E 
                         WHERE {config.KeyName} = ANY (@Ids)";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) DeleteAllSql(this ModelConfig config)
    {
        // There is no parameter object, because the statement has no placeholders and removes
        // every entity row.
        return ($@"DELETE FROM public.""{config.Table}""", null);
    }

    public static (string sql, DynamicParameters param) ChangeEnabledSql<TEntity, TDetailEntity, TKey>(this ModelConfig config, TEntity entity)
        where TEntity : IHistoryEntity<TDetailEntity, TKey>
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Id", entity.Id);

        // The statement writes the negation of the in-memory Enabled, so it toggles only if that
        // value matches the stored one; for example, true is written as false. RETURNING reports
        // the resulting Enabled and Deleted.
        param.Add("Enabled", !entity.Enabled);

        var sql = $@"UPDATE public.""{config.Table}"" SET Enabled = @Enabled WHERE {config.KeyName} = @Id RETURNING Enabled, Deleted";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) ChangeDeletedSql<TEntity, TDetailEntity, TKey>(this ModelConfig config, TEntity entity, bool deleted)
        where TEntity : IHistoryEntity<TDetailEntity, TKey>
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Id", entity.Id);

        // Unlike Enabled, Deleted is set to the given flag rather than toggled, so repeating the
        // call does not change it.
        param.Add("Deleted", deleted);

        var sql = $@"UPDATE public.""{config.Table}"" SET Deleted = @Deleted WHERE {config.KeyName} = @Id RETURNING Enabled, Deleted";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) GetHistorySql<TKey>(this ModelConfig config, TKey key, DateTime date)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Date", date);
        param.Add("Id", key);

        // This join matches all details rows of the entity through the SyntaxHelper.Id column, not
        // just the current DetailId. It then keeps the newest row created no later than @Date:
        // with rows created at times 10 and 20 and @Date 15, the row from time 10 is returned.
        var sql = $@"SELECT e.{config.KeyName} as Id,*
                         FROM public.""{config.Table}"" e
                         JOIN ""{config.Table}_details"" d ON d.{SyntaxHelper.Id(config)} = e.{config.KeyName}
                         WHERE d.Created <= @Date AND e.{config.KeyName} =@Id
                         ORDER BY d.Created DESC
                         LIMIT 1";

        return (sql, param);
    }

    public static (string sql, DynamicParameters param) GetHistoryListSql<TKey>(this ModelConfig config, TKey key)
    {
        DynamicParameters param = new DynamicParameters();

        param.Add("Id", key);

        // Returns every version of the entity, newest first, with no LIMIT.
        var sql = $@"SELECT e.{config.KeyName} as Id,*
                         FROM public.""{config.Table}"" e
                         JOIN ""{config.Table}_details"" d ON d.{SyntaxHelper.Id(config)} = e.{config.KeyName}
                         WHERE e.{config.KeyName} =@Id
                         ORDER BY d.Created DESC";

        return (sql, param);
    }

    static (List<string> columns, List<string> values, DynamicParameters param) SetInsertProperties<T>(this T entity, string[] skipProperties)
    {
        var param = new DynamicParameters();
        List<string> columns = new List<string>();
        List<string> values = new List<string>();

        // The runtime type's public properties are read, not those of T, so properties of a
        // derived type are included.
        var properties = entity.GetType().GetProperties()
                        .Where(x => !skipProperties.Contains(x.Name));

        foreach (var p in properties)
        {
            var (name, value) = p.GetNameValue<T>(entity);

            // The columns, values and parameters are added together per property, so the three
            // lists stay aligned and each @placeholder has a parameter of the same name.
            columns.Add(p.Name);
            values.Add(name);
            param.Add(p.Name ?? "", value);
        }

        return (columns, values, param);
    }

    static (List<string> columns, DynamicParameters param) SetUpdateProperties<T>(this T entity, string[] skipProperties)
    {
        DynamicParameters param = new DynamicParameters();
        List<string> columns = new List<string>();

        var properties = entity.GetType().GetProperties()
                        .Where(x => !skipProperties.Contains(x.Name));

        foreach (var p in properties)
        {
            (string name, object value) = p.GetNameValue<T>(entity);

            // Produces pairs such as Name = @Name, or Data = CAST(@Data AS json) for JSON
            // properties.
            columns.Add(p.Name + " = " + name);
            param.Add(p.Name ?? "", value);
        }

        return (columns, param);
    }

    static (string columnName, object value) GetNameValue<T>(this PropertyInfo property, T entity)
    {
        var value = property.GetValue(entity);

        // For JObject or JArray properties the placeholder is wrapped in a json cast and the value
        // is passed through ToJson. A null value stays null.
        if ((property.PropertyType == typeof(JObject)) || (property.PropertyType == typeof(JArray)))
        {
            return ("CAST(@" + property.Name + " AS json)", value?.ToJson());
        }

        return ("@" + property.Name, value);
    }

    /// <summary>
    /// Joins with bare commas, producing for example Name,Created.
    /// </summary>
    static string Join(this IEnumerable<string> values) => string.Join(",", values);
}
