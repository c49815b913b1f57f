namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     A selectable value for a provider setting - a database on the connection, a schema of a
///     database - in the shape the hub's cascading dropdowns consume. The hub asks for the children
///     of an already chosen parent and learns whether a level deeper holds further options, so
///     one shape serves any number of levels without the IngestionTypes contract growing one shape
///     per provider
/// </summary>
public sealed class ProviderOption
{
    /// <summary>Stored with the selection and passed back as a parameter when the child level is asked for</summary>
    public required string Value { get; init; }

    /// <summary>Shown to the tenant; falls back to <see cref="Value" /> when a provider has nothing more readable</summary>
    public string? Label { get; init; }

    /// <summary>Free text for an option where the label alone is not enough - a data type, for example</summary>
    public string? Description { get; init; }

    /// <summary>
    ///     Whether choosing this option unlocks a level that holds further options. A database
    ///     with no accessible schemas must not offer an empty dropdown under the level above it
    /// </summary>
    public bool HasChildren { get; init; }

    /// <summary>
    ///     Machine-readable details for an option whose shape the core cannot know - a column's
    ///     data type, its position, its nullability. Kept apart from the label, which a tenant
    ///     reads, so a provider can be asked for a level an option of an option deep
    /// </summary>
    public IReadOnlyDictionary<string, string?>? Attributes { get; init; }
}
