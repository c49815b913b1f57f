/*
 * Data connection record that flattens into one row and is keyed by Id alone.
 */
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class DataConnection : IRowable
{
    public string Id { get; set; }
    public int QArchitecture { get; set; }
    public string? QConnectStatement { get; set; }
    public string? QEngineObjectID { get; set; }
    public string QID { get; set; }
    public int QLogOn { get; set; }
    public string QName { get; set; }
    public string? Qri { get; set; }
    public string? QType { get; set; }
    public string? Space { get; set; }
    public List<string>? Tags { get; set; }
    public string? Tenant { get; set; }

    public string UniqueId => Id;

    /// <summary>
    /// Space is the second column even though it is declared later. Tags are joined with commas, so
    /// ["a","b"] becomes "a,b", and null tags become an empty string.
    /// </summary>
    public object[] ToRow() => [
        Id, Space, QArchitecture, QConnectStatement, QEngineObjectID, QID, QLogOn, QName, QType, string.Join(",", Tags ?? new List<string>()), Tenant
    ];
}
