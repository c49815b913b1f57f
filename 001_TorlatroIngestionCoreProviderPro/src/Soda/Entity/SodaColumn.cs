/*
 * Turns one column record into a 7-cell row in declaration order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

public sealed class SodaColumn : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public object? DataType { get; init; }
    public object? SodaColumnId { get; init; }
    /// <summary>
    /// Being a long, CheckCount defaults to 0 rather than null when not set.
    /// </summary>
    public long CheckCount { get; init; }
    public string? DataQualityStatus { get; init; }

    public object?[] ToRow() => [UniqueId, ParentKey, Name, DataType, SodaColumnId, CheckCount, DataQualityStatus];
}
