/*
 * Carries one connection's fields as nullable, init-only values and flattens them into a row whose
 * column order matches the property order, from UniqueId through Login.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowConnection : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? ConnId { get; init; }
    public string? Name { get; init; }
    public string? ConnType { get; init; }
    public string? Description { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? Schema { get; init; }
    public string? Login { get; init; }

    /// <summary>
    /// A missing Port is written as null, not zero.
    /// </summary>
    public object?[] ToRow() =>
        [UniqueId, ParentKey, ConnId, Name, ConnType, Description, Host, Port, Schema, Login];
}
