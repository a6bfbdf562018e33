/*
 * Builds and runs Dapper selects for Simple and History tables, and filters, sorts and pages an
 * entity collection in memory. GetSelectSql joins the base select from GetSelect with the group's
 * rendered where clause, and AddOrderBy and AddLimitOffset then append sorting and paging. The
 * History paths first rename condition and order names in place with t. or td., because their
 * select joins table t to its _details table td.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using SAL.API.Schema;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

#nullable enable

namespace GarsaTec.Implementations.Conditions;

public static class QueryExtensions
{
    /// <summary>
    /// Allows one identifier or table.identifier, such as 'Name' or 'td.Name', but not 'Name desc'
    /// or 'a.b.c'; the order name is pasted into the SQL text.
    /// </summary>
    private static readonly Regex OrderNamePattern =
        new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$", RegexOptions.Compiled);

    /// <summary>
    /// Dapper splits each joined row at a DetailId column into TEntity and TDetailEntity, and the
    /// lambda attaches the detail as Details.
    /// </summary>
    public static async Task<IEnumerable<TEntity>> QueryHistoryAsync<TEntity, TDetailEntity, TKey>(this IDbConnection db,
        ModelConfig config, ConditionGroup group, OrderBy? orderBy, int limit, int offset,
        IDbTransaction? transaction = null)
        where TEntity : class, IHistoryEntity<TDetailEntity, TKey>
        where TDetailEntity : class, IHistoryDetailEntity<TKey>
    {
        // Renaming mutates group and orderBy; repeat calls leave names that are already prefixed
        // unchanged.
        AddTablePrefix(group, config);
        AddTablePrefix(orderBy, config);
        var (sql, parameters) = GetSelectSql(config, "History", group);

        sql = AddLimitOffset(AddOrderBy(sql, orderBy), limit, offset);

        return await db.QueryAsync<TEntity, TDetailEntity, TEntity>(
            sql,
            (e, d) =>
            {
                e.Details = d;

                return e;
            },
            parameters,
            transaction,
            splitOn: "DetailId");
    }

    public static async Task<IEnumerable<TEntity>> QuerySimpleAsync<TEntity, TKey>(this IDbConnection db,
        ModelConfig config, ConditionGroup group, OrderBy orderBy, int limit, int offset,
        IDbTransaction transaction = null)
        where TEntity : class, IEntity<TKey>
    {
        var (sql, parameters) = GetSelectSql(config, "Simple", group);

        sql = AddLimitOffset(AddOrderBy(sql, orderBy), limit, offset);

        return await db.QueryAsync<TEntity>(sql, parameters, transaction);
    }

    /// <summary>
    /// A null group keeps every row, and count is taken after filtering but before paging. Example:
    /// with 25 matches, offset 10 and limit 10, rows 11 to 20 come back with count 25.
    /// </summary>
    public static (IEnumerable<TEntity>, int) QuerySimple<TEntity, TKey>(this IEnumerable<TEntity> collection,
        ModelConfig config, JConditionGroup group, OrderBy orderBy, int limit, int offset) where TEntity : class, IEntity<TKey>
    {
        var rows = collection
            .Where(x => group?.Predicate(x, config) ?? true);
       
        // Sorts by the property read through reflection; the configured key name maps to the Id
        // property, and any other name must match a public property exactly, including case.
        var query = !string.IsNullOrEmpty(orderBy?.Name) 
            ? orderBy.Desc
                ? rows.OrderByDescending(x => x.GetType().GetProperty(config.KeyName == orderBy.Name 
                            ? "Id" 
                            : orderBy.Name)!.GetValue(x))
                : rows.OrderBy(x => x.GetType().GetProperty(config.KeyName == orderBy.Name
                            ? "Id"
                            : orderBy.Name)!.GetValue(x))
            : rows;
            
        // Materialized once, so the count and the page come from the same filtered, sorted rows.
        var matches = query.ToArray();
        var count = matches.Length;

        var paging= matches.AsEnumerable();
        if (offset > 0)
        {
            paging = paging.Skip(offset);
        }

        // -1 means no limit; 0 or any other negative value reaches Take and yields an empty page.
        if (limit != -1)
        {
            paging = paging.Take(limit);
        }

        return (paging.ToArray(), count);
    }

    /// <summary>
    /// Prefixing is needed because the where clause runs against the t/td join.
    /// </summary>
    public async static Task<int> QueryHistoryCountAsync(this IDbConnection db,
        ModelConfig config, ConditionGroup group,
        IDbTransaction transaction = null)
    {
        AddTablePrefix(group, config);
        var (sql, parameters) = GetSelectSql(config, "HistoryCount", group);

        return await db.ExecuteScalarAsync<int>(sql, parameters, transaction);
    }

    public static async Task<int> QuerySimpleCountAsync(this IDbConnection db, 
        ModelConfig config, ConditionGroup group, 
        IDbTransaction transaction = null)
    {
        var (sql, parameters) = GetSelectSql(config, "SimpleCount", group);

        return await db.ExecuteScalarAsync<int>(sql, parameters, transaction);
    }

    /// <summary>
    /// With no group, parameters are null and the select has no where clause; otherwise
    /// GetStatement fills a new DynamicParameters and its text follows 'where'.
    /// </summary>
    private static (string, DynamicParameters) GetSelectSql(ModelConfig config, string type, ICondition? group = null)
    {
        if (group == null)
        {
            return (GetSelect(config, type) ?? "", null);
        }

        var parameters = new DynamicParameters();
        var condition = group.GetStatement(parameters);

        return ($"{GetSelect(config, type)} where {condition}", parameters);
    }

    /// <summary>
    /// Count types replace the leading column list with count(1): with KeyName 'id', 'select id as
    /// Id,* from "x"' becomes 'select count(1) from "x"'. Any other type throws.
    /// </summary>
    private static string GetSelect(ModelConfig config, string type) => type switch
        {
            "History" => GetHistorySelect(config),
            "HistoryCount" => GetHistorySelect(config).Replace($"{config.KeyName} as Id,*", "count(1)"),
            "Simple" => GetSimpleSelect(config),
            "SimpleCount" => GetSimpleSelect(config).Replace($"{config.KeyName} as Id,*", "count(1)"),
            _ => throw new Exception(""),
        }; 

    private static string GetHistorySelect(ModelConfig config)
        => $"select {config.KeyName} as Id,* from \"{config.ToTable()}\" t join \"{config.ToTable()}_details\" td on t.detailid = td.detailid";

    private static string GetSimpleSelect(ModelConfig config)
        => $"select {config.KeyName} as Id,* from \"{config.ToTable()}\"";

    /// <summary>
    /// -1 drops both limit and offset, unlike QuerySimple, which still skips; limit 20 with offset
    /// 40 appends 'limit 20 offset 40'.
    /// </summary>
    private static string AddLimitOffset(string sql, int limit, int offset)
    {
        if (limit == -1)
        {
            return sql;
        }

        return $"{sql} limit {limit} offset {offset}";
    }

    /// <summary>
    /// No name leaves the SQL unsorted, and a name failing OrderNamePattern throws
    /// ArgumentException; Desc yields, for example, 'order by td.Name desc'.
    /// </summary>
    private static string AddOrderBy(string sql, OrderBy? order = null)
    {
        if (string.IsNullOrEmpty(order?.Name))
        {
            return sql;
        }

        if (!string.IsNullOrEmpty(order.Name) && !OrderNamePattern.IsMatch(order.Name))
        {
            throw new ArgumentException($"Invalid order by column '{order.Name}'.", nameof(order));
        }

        var desc = order.Desc ? "desc" : string.Empty;

        return $"{sql} order by {order.Name} {desc}";
    }

    /// <summary>
    /// Walks the condition tree recursively and renames each ConditionValue; other condition kinds
    /// keep their names.
    /// </summary>
    private static void AddTablePrefix(IGroupCondition? group, ModelConfig config)
    {
        if (group == null)
        {
            return;
        }

        foreach (var condition in group.Conditions)
        {
            switch (condition)
            {
                case ConditionValue value:
                    value.Name = AddTablePrefix(config, value.Name);
                    break;
                case ConditionGroup cGroup:
                    AddTablePrefix(cGroup, config);
                    break;
            }
        }
    }

    private static void AddTablePrefix(OrderBy? orderBy, ModelConfig config)
    {
        if (string.IsNullOrEmpty(orderBy?.Name))
        {
            return;
        }

        orderBy.Name = AddTablePrefix(config, orderBy.Name);
    }

    private static string AddTablePrefix(ModelConfig config, string name)
    {
        // A name that matches a configured property, ignoring case, is a detail column. Everything
        // else belongs to the entity table. A name that already has its prefix keeps it.
        if (name.StartsWith("t.", StringComparison.OrdinalIgnoreCase) || name.StartsWith("td.", StringComparison.OrdinalIgnoreCase))
            return name;

        // Both sides are lowercased, so 'Price' matches a property 'price'; the prefix goes on the
        // name as given.
        return config.Properties.Select(x => x.Name.ToLower()).Contains(name.ToLower())
            ? $"td.{name}"
            : $"t.{name}";
    }
}
