/*
 * Entity shapes: IEntity<TKey> adds the Id key, and history entities add Name, Enabled, Deleted,
 * Created, a nullable DetailId, the current Details and a HistoryDetails list.
 */
using System;
using System.Collections.Generic;

namespace GarsaTec.Definitions;

/// <summary>
/// Marks every generated entity, whatever its key.
/// </summary>
public interface IEntity
{
}

public interface IEntity<TKey> : IEntity
{
    TKey Id { get; set; }
}

/// <summary>
/// The non-generic detail form fixes EntityId to long; the generic form below uses TKey.
/// </summary>
public interface IHistoryDetailEntity
{
    long DetailId { get; set; }

    long EntityId { get; set; }

    DateTime? Created { get; set; }
}

public interface IHistoryDetailEntity<TKey>
{
    long DetailId { get; set; }

    TKey EntityId { get; set; }

    DateTime? Created { get; set; }
}

public interface IHistoryEntity<TDetailEntity, TKey> : IEntity<TKey>, IEntity
{
    string Name { get; set; }

    bool Enabled { get; set; }

    bool Deleted { get; set; }

    DateTime? Created { get; set; }

    long? DetailId { get; set; }

    TDetailEntity Details { get; set; }

    List<TDetailEntity> HistoryDetails { get; set; }
}
