/*
 * Holds one variable's key, name and encryption flag under a parent key; ToRow returns them as an
 * array in declaration order, with nulls kept.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowVariable : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? Key { get; init; }
    public string? Name { get; init; }
    public bool? IsEncrypted { get; init; }

    public object?[] ToRow() => [UniqueId, ParentKey, Key, Name, IsEncrypted];
}
