/*
 * A dataset record whose row reports only how many schema fields it has. Each DataField is its own
 * row with a composite key, so datasets and fields are emitted as separate row sets.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class DataSet : IRowable
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TenantId { get; set; }
    public string? SpaceId { get; set; }
    public string? OwnerId { get; set; }
    public string? CreatedByConnectionId { get; set; }
    public DateTime CreatedTime { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime LastModifiedTime { get; set; }
    public string? LastModifiedBy { get; set; }
    public int Version { get; set; }
    public string? TechnicalDescription { get; set; }
    public string? TechnicalName { get; set; }
    public string? Qri { get; set; }
    public string? SecureQri { get; set; }
    public string? Type { get; set; }
    public Schema? Schema { get; set; }

    /// <summary>
    /// A null Id gives an empty key instead of null.
    /// </summary>
    public string UniqueId => Id ?? string.Empty;

    /// <summary>
    /// The last column is the field count. It is null when Schema or DataFields is missing, which
    /// is not the same as 0.
    /// </summary>
    public object[] ToRow() => [
        Id, Name, Description, TenantId, SpaceId, OwnerId, CreatedTime, CreatedBy, LastModifiedTime, LastModifiedBy, Version, TechnicalDescription, TechnicalName, Qri, SecureQri, Type, Schema?.DataFields?.Count
    ];
}

public class Schema
{
    public List<DataField>? DataFields { get; set; }
}

public class DataField : IRowable
{
    public string? DatasetId { get; set; }
    public string? Name { get; set; }
    public int Index { get; set; }
    public DataType? DataType { get; set; }

    /// <summary>
    /// Joins dataset and field name with "::", for example "d1::Amount". Null parts become empty,
    /// so a field with no dataset gives "::Amount".
    /// </summary>
    public string UniqueId => DatasetId + "::" + Name;

    /// <summary>
    /// DataType is flattened to its Type string, or null.
    /// </summary>
    public object[] ToRow() => [
        UniqueId, DatasetId, Name, DataType?.Type
    ];
}

public class DataType
{
    public string? Type { get; set; }
}
