using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// The RDBMS providers' picker sources and shared attribute conventions:
/// the <c>browseOnly</c>/<c>browseReason</c> attributes mark objects the
/// user can see but not select, and <c>state</c> carries extra facts such
/// as a database being offline.
/// </summary>
public static class SqlOptionSources
{
    public const string Databases = "sql.databases";
    public const string Schemas = "sql.schemas";

    public const string BrowseOnlyAttribute = "browseOnly";
    public const string BrowseReasonAttribute = "browseReason";
    public const string StateAttribute = "state";
    public const string NoAccessReason = "noAccess";
    public const string NotOnlineReason = "notOnline";
    public const string DatabaseParameter = "database";

    /// <summary>The schema source's mandatory database parameter.</summary>
    public static string RequireDatabase(
        IReadOnlyDictionary<string, string> parameters) =>
        parameters.TryGetValue(DatabaseParameter, out var database) &&
        !string.IsNullOrWhiteSpace(database)
            ? database
            : throw new Shared.Exceptions.BadRequestException(
                $"Parameter '{DatabaseParameter}' is required");

    /// <summary>
    /// A schema row inside a named database, valued by its <c>database.schema</c> path.
    /// </summary>
    public static ProviderOption ToSchemaOption(string database, string schema,
        bool pickable) => new()
    {
        Value = $"{database}.{schema}",
        Label = schema,
        HasChildren = false,
        Attributes = ToOption(schema,
            pickable ? null : NoAccessReason).Attributes,
    };

    /// <summary>
    /// state is stored only together with browseReason. A pickable option has null Attributes, not
    /// an empty dictionary. For example, ToOption("x", NotOnlineReason, "s") gets three attributes,
    /// while ToOption("x", state: "s") gets none.
    /// </summary>
    public static ProviderOption ToOption(string name, string? browseReason = null,
        string? state = null, bool hasChildren = false)
    {
        Dictionary<string, string>? attributes = null;
        if (browseReason is not null)
        {
            attributes = new Dictionary<string, string>
            {
                [BrowseOnlyAttribute] = "true",
                [BrowseReasonAttribute] = browseReason,
            };
            if (state is not null)
                attributes[StateAttribute] = state;
        }

        return new ProviderOption
        {
            Value = name,
            Label = name,
            HasChildren = hasChildren,
            Attributes = attributes,
        };
    }

    /// <summary>
    /// Flag columns may arrive as bool or as another type — accept every spelling of truth.
    /// </summary>
    public static bool IsTrue(object? value) => value switch
    {
        bool flag => flag,
        null => false,
        _ => value.ToString() is "1" or "t" or "true" or "True" or "TRUE",
    };

    /// <summary>
    /// Duplicates by exact Value keep their first occurrence, attributes included. The sort is
    /// case-insensitive and stable, so "Sales" and "sales" both survive side by side in input
    /// order.
    /// </summary>
    public static IReadOnlyList<ProviderOption> ToOptions(
        IEnumerable<ProviderOption> options) =>
        options
            // Case-sensitive: distinct-cased names are genuinely distinct.
            .GroupBy(option => option.Value, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(option => option.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
