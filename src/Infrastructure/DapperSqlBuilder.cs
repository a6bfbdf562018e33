/*
 * Builds PostgreSQL command text and Dapper parameter sets for CRUD on a table described by a
 * ModelConfig, as extension methods so callers write config.ToInsertData(entity). Entity-based
 * builders reflect over the entity's runtime properties and turn each into a column and an @Name
 * placeholder through GetNameValue, which wraps JObject and JArray values in a json cast. History
 * variants address a companion table named with a "_details" suffix, linked to the main table
 * through a detailid column.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using SAL.API;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarsaTec.Infrastructure;

public static class DapperSqlBuilder
{
    public static (string Sql, DynamicParameters Parameters) ToInsertData<TEntity>(this ModelConfig config, TEntity entity, bool details = false)
    {
        var parameters = new DynamicParameters();
        var valueNames = new List<string>();
        var parameterNames = new List<string>();

        // Properties with these names never become insert columns; with details true, DetailId
        // comes back through RETURNING rather than being sent.
        string[] skipProperties = ["DetailId", "Details", "HistoryDetails"];

        var propertiesToProcess = entity.GetType().GetProperties()
            .Where(x => !skipProperties.Contains(x.Name));

        foreach (var property in propertiesToProcess)
        {
            (var name, object? value) = property.GetNameValue(entity);

            if (property.Name == "Id" && config.Identity)
                continue;

            // EntityId is stored under the column name SyntaxHelper.Id gives for this config, with
            // a plain placeholder rather than the one from GetNameValue.
            if (property.Name == "EntityId")
            {
                valueNames.Add(SyntaxHelper.Id(config));
                parameterNames.Add($"@{SyntaxHelper.Id(config)}");
                parameters.Add($"@{SyntaxHelper.Id(config)}", value);
                continue;
            }

            if (property.Name == "Id" && !config.Identity)
            {
                valueNames.Add(config.KeyName);
                parameterNames.Add($"@{config.KeyName}");
                parameters.Add($"@{config.KeyName}", value);
                continue;
            }

            // The placeholder may be a json cast, but the parameter key is always @ plus the
            // property name, so the two still match.
            valueNames.Add(property.Name);
            parameterNames.Add(name);
            parameters.Add($"@{property.Name}", value);
        }

        var sql = $"INSERT INTO public.\"{config.Table}{(details ? "_details" : "")}\" ({valueNames.Join()}) VALUES ({parameterNames.Join()}) RETURNING {(details ? "DetailId" : config.KeyName)}";

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToReadData<TKey>(this ModelConfig config, TKey key)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@Id", key);

        // Aliasing the key column to Id lets Dapper fill an Id property even when KeyName differs;
        // the * still returns the key column under its own name as well.
        var sql = $"SELECT {config.KeyName} as Id,* FROM public.\"{config.Table}\" WHERE {config.KeyName} = @Id";

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToReadDataHistory<TKey>(this ModelConfig config, TKey key)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@Id", key);

        // Joins each row to its details row on detailid and exposes the SyntaxHelper.Id column as
        // EntityId, matching where ToInsertData stores EntityId.
        var sql = $"""
                   SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* FROM public."{config.Table}" as E 
                                            JOIN public."{config.Table}_details" ED on ED.detailid = E.detailid
                                            WHERE {config.KeyName} = @Id
                   """;

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToReadListData<TKey>(this ModelConfig config, TKey[] ids)
    {
        var parameters = new DynamicParameters();
        // The whole array is bound as one parameter and matched with = ANY, so the text is the
        // same for any number of ids; an empty array matches no rows.
        parameters.Add("@Ids", ids);

        var sql = $"SELECT {config.KeyName} as Id,* FROM public.\"{config.Table}\" WHERE {config.KeyName} = ANY(@Ids)";

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToReadListDataHistory<TKey>(this ModelConfig config, TKey[] ids)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@Ids", ids);

        var sql = $"""
                   SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* FROM public."{config.Table}" as E 
                                            JOIN public."{config.Table}_details" ED on ED.detailid = E.detailid
                                            WHERE {config.KeyName} = ANY(@Ids)
                   """;

        return (Sql: sql, Parameters: parameters);
    }

    public static string ToReadAllData(this ModelConfig config)
    {
        return $"SELECT {config.KeyName} as Id,* FROM public.\"{config.Table}\"";
    }

    public static string ToReadAllData(this ModelConfig config, int limit)
    {
        return $"SELECT {config.KeyName} as Id,* FROM public.\"{config.Table}\" LIMIT {limit}";
    }

    public static string ToReadAllDataHistory(this ModelConfig config)
    {
        return $"""
                   SELECT {config.KeyName} as Id,{SyntaxHelper.Id(config)} as EntityId,* FROM public."{config.Table}" as E JOIN public."{config.Table}_details" ED on ED.detailid = E.detailid
                   """;
    }

    public static (string Sql, DynamicParameters Parameters) ToDeleteData<TKey>(this ModelConfig config, TKey key)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@Id", key);

        var sql = $"DELETE FROM public.\"{config.Table}\" WHERE {config.KeyName} = @Id";

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToDeleteAllData(this ModelConfig config)
    {
        var sql = $"DELETE FROM public.\"{config.Table}\"";

        // Nothing needs binding, so Parameters is null here rather than an empty set.
        return (Sql: sql, Parameters: null);
    }

    public static (string Sql, DynamicParameters Parameters) ToDeleteListData<TKey>(this ModelConfig config, IEnumerable<TKey> ids)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@Ids", ids);

        var sql = $"DELETE FROM public.\"{config.Table}\" WHERE {config.KeyName} = ANY(@Ids)";

        return (Sql: sql, Parameters: parameters);
    }

    public static (string Sql, DynamicParameters Parameters) ToUpdateData<TEntity>(this ModelConfig config, TEntity entity)
    {
        var parameters = new DynamicParameters();

        var valueNames = new List<string>();
        foreach (var property in entity.GetType().GetProperties())
        {
            (var name, object? value) = property.GetNameValue(entity);

            if (property.Name == "Id")
            {
                parameters.Add("@Id", value);
                continue;
            }

            valueNames.Add(property.Name + " = " + name);
            parameters.Add($"@{property.Name}", value);
        }

        var sql = $"UPDATE public.\"{config.Table}\" SET {valueNames.Join()} WHERE {config.KeyName}=@Id";

        return (Sql: sql, Parameters: parameters);
    }

    /// <summary>
    /// With details false the main row is matched on KeyName through the Id property; with details
    /// true the details row is matched on DetailId through the DetailId property. Enabled and
    /// Created are never in the SET list, so those columns keep their stored values.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) ToUpdateDataHistory<TEntity>(this ModelConfig config, TEntity entity, bool details = false)
    {
        var parameters = new DynamicParameters();
        var valueNames = new List<string>();

        var skipProperties = new string[]
        {
            "Enabled",
            "Created",
            "Details",
            "HistoryDetails"
        };
        var propertiesToProcess = entity.GetType().GetProperties()
            .Where(x => !skipProperties.Contains(x.Name));
        foreach (var property in propertiesToProcess)
        {
            (var name, object? value) = property.GetNameValue(entity);

            if (property.Name == "Id" && !details)
            {
                parameters.Add("@Id", value);
                continue;
            }
            if (property.Name == "DetailId" && details)
            {
                parameters.Add("@Id", value);
                continue;
            }
            if (property.Name == "EntityId")
            {
                valueNames.Add(SyntaxHelper.Id(config) + " = @" + SyntaxHelper.Id(config));
                parameters.Add($"@{SyntaxHelper.Id(config)}", value);
                continue;
            }

            valueNames.Add(property.Name + " = " + name);
            parameters.Add($"@{property.Name}", value);
        }

        var sql = $"UPDATE public.\"{config.Table}{(details ? "_details" : "")}\" SET {valueNames.Join()} WHERE {(details ? "DetailId" : config.KeyName)}=@Id";

        return (Sql: sql, Parameters: parameters);
    }

    /// <summary>
    /// Points the main row with this key at details row foreignKey by writing its DetailId column,
    /// which the history reads join on.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) ToUpdateData<TKey>(this ModelConfig config, TKey key, long foreignKey)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@DetailId", foreignKey);
        parameters.Add("@Id", key);

        var sql = $"UPDATE public.\"{config.Table}\" SET DetailId = @DetailId WHERE {config.KeyName}=@Id";

        return (Sql: sql, Parameters: parameters);
    }

    static (string name, object? value) GetNameValue<T>(this PropertyInfo property, T entity)
    {
        var value = property.GetValue(entity);
        if (property.PropertyType == typeof(JObject) ||
            property.PropertyType == typeof(JArray))
        {
            return ("CAST(@" + property.Name + " AS json)", value is not null ? value.ToJson() : null);
        }
        return ("@" + property.Name, value);
    }

    /// <summary>
    /// Joins with a bare comma, giving lists like Name,Data.
    /// </summary>
    static string Join(this IEnumerable<string> values) => string.Join(",", values);
}
