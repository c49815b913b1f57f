/*
 * Turns one Soda instance into an 8-cell row; every property is a string, so each cell is either
 * text or null, timestamps included.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

public sealed class SodaInstance : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public string? DeploymentType { get; init; }
    public string? Region { get; init; }
    public string? LastScanAt { get; init; }
    public string? DataTimestamp { get; init; }
    public string? WebUrl { get; init; }

    /// <summary>
    /// Cell order follows declaration order, with UniqueId first and WebUrl last.
    /// </summary>
    public object?[] ToRow() => [UniqueId, ParentKey, Name, DeploymentType, Region, LastScanAt, DataTimestamp, WebUrl];
}
