/*
 * Turns one datasource record into a 10-cell row, with values in the same order as the properties.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

public sealed class SodaDatasource : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public object? DatasourceType { get; init; }
    public object? Prefix { get; init; }
    public object? Label { get; init; }
    public object? SodaId { get; init; }
    public object? SodaVersion { get; init; }
    /// <summary>
    /// DatasetCount is the only long here, so its cell is 0 rather than null when the initializer
    /// leaves it out.
    /// </summary>
    public long DatasetCount { get; init; }
    public object? CreatedAt { get; init; }

    public object?[] ToRow() => [UniqueId, ParentKey, Name, DatasourceType, Prefix, Label, SodaId, SodaVersion, DatasetCount, CreatedAt];
}
