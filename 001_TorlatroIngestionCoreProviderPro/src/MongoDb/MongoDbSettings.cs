using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.MongoDb;

/// <summary>
/// Scan settings for a MongoDB source; when no databases are given, Databases stays an empty
/// collection.
/// </summary>
public sealed class MongoDbSettings
{
    /// <summary>
    /// The databases to scan. The UI sends the databases multi-select as one comma-separated string, so a string is fine
    /// here too.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> Databases { get; set; } = [];

    public static readonly MongoDbSettings Default = new();
}
