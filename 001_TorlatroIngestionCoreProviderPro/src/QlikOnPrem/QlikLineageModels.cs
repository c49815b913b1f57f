using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// A resolved upstream system reference for a load step.
/// Carries the resolved connection name or file path
/// plus the extracted database/schema/table for SQL-backed references.
/// </summary>
internal sealed record QlikLineageRef(
    QlikSourceKind Kind,
    string? ConnectionName, // resolved connection name
    string? Path, // file source path
    string? Database,
    string? Schema,
    string? Table)
{
    /// <summary>True for references that produce cross-system (external) lineage.</summary>
    public bool IsExternal => Kind is QlikSourceKind.LibConnection or QlikSourceKind.LibFile or QlikSourceKind.FilePath;

    /// <summary>Compact human-readable name of the source for diagnostics/UI.</summary>
    public string QualifiedName
    {
        get
        {
            // Empty and null parts are dropped, so Database "sales", Schema "", Table "orders"
            // gives "sales.orders" rather than "sales..orders".
            var parts = new[] { Database, Schema, Table }.Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (parts.Count > 0) return string.Join(".", parts);
            // With no SQL parts, a file path wins over a connection name, and "(unknown)" appears
            // only when both are null.
            return Path ?? ConnectionName ?? "(unknown)";
        }
    }
}

/// <summary>
/// The real database a Qlik ODBC/OLE-DB connection points at, parsed from the connection
/// string. This is the target SQL lineage is stitched to.
/// </summary>
internal sealed record QlikConnectionTarget(
    string System, // DBMS flavor
    string? Host, // server / account host
    string? Database,
    bool DatabaseFromAlias = false) // the default database was derived from an alias
{
    /// <summary>The database used for identity; null when it was derived from an alias.</summary>
    public string? IdentityDatabase => DatabaseFromAlias ? null : Database;
}
