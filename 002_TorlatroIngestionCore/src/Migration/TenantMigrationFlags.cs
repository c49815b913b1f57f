namespace Torlatro.Ingestion.Core.Migration;

/// <summary>Which per-tenant freeze-phase flags are currently up.</summary>
/// <remarks>
/// Independent columns rather than one two-state enum, since each flag can be set on its own.
/// </remarks>
public sealed record TenantMigrationFlags(DateTime? MigratedAt, DateTime? ConfigFrozenAt)
{
    /// <summary>No freeze. Also the fallback when no flags are found.</summary>
    public static readonly TenantMigrationFlags None = new(null, null);

    /// <summary>
    /// Set once the timestamp exists; the time itself is not checked, so a future value still
    /// counts as migrated.
    /// </summary>
    public bool IsMigrated => MigratedAt is not null;

    /// <summary>
    /// Independent of IsMigrated; both, either or neither can be true.
    /// </summary>
    public bool IsConfigFrozen => ConfigFrozenAt is not null;
}
