using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for one physical source an app loads from, shared by every app that reads it.
/// UniqueId is the source key; DataConnectionId is the parent connection.
/// </summary>
public class QlikSourceTable : IRowable
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public string? DataConnectionId { get; set; }
    public string? SourceKind { get; set; }
    public string? SourceSystem { get; set; }
    public string? SourceHost { get; set; }
    public string? SourceDatabase { get; set; }
    public string? SourceSchema { get; set; }
    public string? SourceTableName { get; set; }
    public string? CrosswalkKey { get; set; }
    public int ReferencingAppCount { get; set; }

    public string UniqueId => Key;

    public object?[] ToRow() =>
    [
        UniqueId, DataConnectionId, QlikNames.NameOr(Name, UniqueId), SourceKind, SourceSystem, SourceHost,
        SourceDatabase, SourceSchema, SourceTableName, CrosswalkKey, ReferencingAppCount
    ];
}
