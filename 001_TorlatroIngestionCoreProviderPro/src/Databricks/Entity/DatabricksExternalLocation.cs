/*
 * Carries one scanned external location and flattens it into a row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksExternalLocation : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string Url { get; init; }
    public string CredentialName { get; init; }
    public string ReadOnly { get; init; }
    public string Owner { get; init; }
    public string Comment { get; init; }
    public string CreatedAt { get; init; }
    public string UpdatedAt { get; init; }
    public string WebUrl { get; init; }

    /// <summary>
    /// Returns 11 values in declaration order: UniqueId, ParentKey and Name, then Url through
    /// WebUrl; ReadOnly is passed as text, not as a bool.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, Url, CredentialName, ReadOnly, Owner, Comment,
                CreatedAt, UpdatedAt, WebUrl };
    }
}
