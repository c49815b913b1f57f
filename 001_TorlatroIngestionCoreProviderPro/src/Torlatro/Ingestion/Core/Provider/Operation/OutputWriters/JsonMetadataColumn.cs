namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Describes one column of a query result.
/// </summary>
public sealed class JsonMetadataColumn
{
    public int ColumnId { get; init; }

    public string ColumnName { get; init; } = string.Empty;

    public Type Type { get; init; } = typeof(object);

    public string DbDataTypeName { get; init; } = string.Empty;
}
