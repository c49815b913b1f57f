using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Transformation;

/// <summary>
/// Resolves the values a transformation names: "query.&lt;key&gt;" from the query request (Source,
/// Database) and "settings.&lt;key&gt;" from the provider settings.
/// </summary>
public sealed class TransformationValueReader(DatabaseProviderSettings settings, QueryRequest request)
{
    /// <summary>
    /// Null for a key of no known prefix, so the caller can use the key as literal text.
    /// </summary>
    public string? Get(string key)
    {
        var separator = key.IndexOf('.');

        if (separator < 0)
        {
            return null;
        }

        var name = key[(separator + 1)..];

        return key[..separator].ToLowerInvariant() switch
        {
            "query" => request.GetValue(name),
            "settings" => settings.Get(name),
            _ => null
        };
    }
}
