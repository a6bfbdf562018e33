/*
 * Repository contracts for each model kind, all keyed by TKey on an IEntity<TKey> entity and
 * returning TModel results, with most calls taking a returnProperties array. ICRUDRepository holds
 * the CRUD and filter calls. ICRUDHistoryRepository extends it with update-and-create-new calls,
 * activity changes and history reads, and the DapperHistory contract extends that in turn. The
 * Simple and DapperSimple contracts declare their own CRUD calls, and the raw SQL call is shared
 * through ICRUDDapperRepository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using GarsaTec.Implementations.Conditions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Definitions;

/// <summary>
/// Raw SQL query shared by both Dapper contracts; returnProperties is optional and result items may
/// be null.
/// </summary>
public interface ICRUDDapperRepository<TModel>
{
    Task<IEnumerable<TModel?>> QuerySqlAsync(string query, string[]? returnProperties = null);
}

/// <summary>
/// Adds IRepository setup to the full CRUD contract, so history repositories can also be registered
/// and initialized.
/// </summary>
public interface ICRUDHistoryRepository<TModel, TEntity, in TKey> : ICRUDRepository<TModel, TEntity, TKey>, IRepository
    where TEntity : IEntity<TKey>
{
    Task<TModel> UpdateCreateNewAsync(TKey entityId, TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> UpdateListCreateNewAsync(TKey[] ids, TModel[] models, string[] returnProperties);

    /// <summary>
    /// Activity changes return JObject rather than TModel; deleted is nullable, so a call may pass
    /// no value.
    /// </summary>
    Task<JObject> ChangeActivityAsync(TKey entityId, bool? deleted);

    Task<IEnumerable<JObject>> ChangeActivityListAsync(TKey[] ids, bool? deleted);

    /// <summary>
    /// Reads one entity's state as of a date; both history reads return JObject and may return
    /// null.
    /// </summary>
    Task<JObject?> GetHistory(TKey entityId, DateTime date, string[] returnProperties);

    Task<JObject[]?> GetHistories(TKey entityId, string[] returnProperties);
}

public interface ICRUDRepository<TModel, TEntity, in TKey> where TEntity : IEntity<TKey>
{
    Task<TModel> AddAsync(TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);

    Task<IEnumerable<TModel>> GetAllAsync(string[] returnProperties);

    Task<IEnumerable<TModel>> GetAllAsync(int limit, string[] returnProperties);

    Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, string[] returnProperties);

    Task<TModel> GetAsync(TKey entityId, string[] returnProperties);

    /// <summary>
    /// One overload takes a ConditionGroup, rendered to SQL through GetStatement; the other takes a
    /// JConditionGroup, tested in memory by Predicate. Both return the results together with an int
    /// count.
    /// </summary>
    Task<(IEnumerable<TModel> result, int count)> QueryFilterAsync(
        ConditionGroup group,
        OrderBy orderBy,
        int limit,
        int offset,
        string[] returnProperties);

    Task<(IEnumerable<TModel> result, int count)> QueryFilterAsync(
        JConditionGroup group,
        OrderBy orderBy,
        int limit,
        int offset,
        string[] returnProperties);

    Task<TModel> UpdateAsync(TKey entityId, TModel model, string[] returnProperties);

    /// <summary>
    /// Unlike the Simple and DapperSimple contracts, the updated list here may hold null items.
    /// </summary>
    Task<IEnumerable<TModel?>> UpdateListAsync(TKey[] ids, TModel[] model, string[] returnProperties);

    Task DeleteAsync(TKey entityId);

    Task DeleteAllAsync();

    Task DeleteListAsync(TKey[] ids);
}

/// <summary>
/// Repository of a Simple model: EF Core with an in-memory cache that answers every read. Filters run
/// in memory, so only the JSON condition group is taken.
/// </summary>
public interface ICRUDSimpleRepository<TModel, TEntity, in TKey> : IRepository
    where TEntity : IEntity<TKey>
{
    Task<TModel> AddAsync(TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);

    Task<IEnumerable<TModel>> GetAllAsync(string[] returnProperties);

    Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, string[] returnProperties);

    Task<TModel> GetAsync(TKey entityId, string[] returnProperties);

    /// <summary>
    /// Tuple element names (list, table_row_count) differ from the other contracts; deconstruction
    /// by position is unaffected.
    /// </summary>
    Task<(IEnumerable<TModel> list, int table_row_count)> QueryFilterAsync(
        JConditionGroup group,
        OrderBy orderBy,
        int limit,
        int offset,
        string[] returnProperties);

    Task<TModel> UpdateAsync(TKey entityId, TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> UpdateListAsync(TKey[] ids, TModel[] models, string[] returnProperties);

    Task DeleteAsync(TKey entityId);

    Task DeleteAllAsync();

    Task DeleteListAsync(TKey[] ids);
}

/// <summary>
/// Repository of a DapperSimple model: every command is SQL on one table.
/// </summary>
public interface ICRUDDapperSimpleRepository<TModel, TEntity, in TKey> : ICRUDDapperRepository<TModel>, IRepository
    where TEntity : IEntity<TKey>
{
    Task<TModel> AddAsync(TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);

    /// <summary>
    /// Only the limited GetAllAsync exists here, with no overload that omits limit.
    /// </summary>
    Task<IEnumerable<TModel>> GetAllAsync(int limit, string[] returnProperties);

    Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, string[] returnProperties);

    Task<TModel> GetAsync(TKey entityId, string[] returnProperties);

    /// <summary>
    /// Takes only ConditionGroup; there is no JConditionGroup overload here.
    /// </summary>
    Task<(IEnumerable<TModel> Items, int Count)> QueryFilterAsync(
        ConditionGroup group,
        OrderBy orderBy,
        int limit,
        int offset,
        string[] returnProperties);

    Task<TModel> UpdateAsync(TKey entityId, TModel model, string[] returnProperties);

    Task<IEnumerable<TModel>> UpdateListAsync(TKey[] ids, TModel[] models, string[] returnProperties);

    Task DeleteAsync(TKey entityId);

    Task DeleteAllAsync();

    Task DeleteListAsync(TKey[] ids);
}

/// <summary>
/// Repository of a DapperHistory model: SQL on the main table and its table of detail versions.
/// </summary>
public interface ICRUDDapperHistoryRepository<TModel, TEntity, TDetailEntity, in TKey> : ICRUDHistoryRepository<TModel, TEntity, TKey>, ICRUDDapperRepository<TModel>
    where TEntity : IEntity<TKey>
{
}
