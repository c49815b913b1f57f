/*
 * Pairs one key's current-run paths with the paths stored by the previous run. Json.NET skips the
 * current paths, batch lists and creators, so serializing writes Key and the two Last paths.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Operation.FileManager;

public sealed class HashFileInfo(string key, HashFileInfo.HashInfo hashInfo)
{
    [JsonIgnore]
    public List<(int batchNumber, string outputPath)> DiffAddedPaths { get; } = [];

    [JsonIgnore]
    public List<(int batchNumber, string outputPath)> DiffDeletedPaths { get; } = [];

    public string Key { get; } = key;

    [JsonIgnore]
    public required string HashPath { get; init; }

    [JsonIgnore]
    public required string OutputPath { get; init; }

    [JsonIgnore]
    public required Func<int, string> DiffAddedPathCreator { get; init; }

    [JsonIgnore]
    public required Func<int, string> DiffDeletedPathCreator { get; init; }

    public string LastHashPath => hashInfo.HashPath;

    public string LastOutputPath => hashInfo.OutputPath;

    public sealed record HashInfo(string HashPath, string OutputPath)
    {
        /// <summary>
        /// Stands for a key with no stored hash file, so both Last paths are empty strings.
        /// </summary>
        public static HashInfo Empty { get; } = new HashInfo(string.Empty, string.Empty);
    }
}
