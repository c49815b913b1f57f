using System.Text;

using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Security;

using Newtonsoft.Json;

using static Torlatro.Ingestion.Core.Provider.Operation.FileManager.HashFileInfo;
namespace Torlatro.Ingestion.Core.Provider.Operation.FileManager;

/// <summary>
/// Tracks one ingestion run against the hash records of the previous run: records are loaded from
/// the "!Hash" folder at construction, every file requested in this run is remembered, and keys not
/// requested this run are reported as deleted.
/// </summary>
public sealed class DiffTypeFileManager
{
    private const char PortableSeparator = '/';
    private const string ParentSegment = "..";

    private readonly Dictionary<string, HashFileInfo> _savedHashInfos = [];

    private readonly IIngestionOperationInput _operationInput;

    private readonly IOperationConfigurationProvider _operationConfigurationProvider;

    private readonly IReadOnlyCollection<string> _hashInfosOrdered;

    private readonly IReadOnlyDictionary<string, HashInfo> _hashInfos;

    private readonly string _hashFolderPath;

    public string IngestionFolderPath { get; }


    public DiffTypeFileManager(IOperationConfigurationProvider operationConfigurationProvider, IIngestionOperationInput operationInput)
    {
        _operationConfigurationProvider = operationConfigurationProvider;
        _operationInput = operationInput;

        (_hashFolderPath, IngestionFolderPath, _hashInfos, _hashInfosOrdered) = Initialize();
    }

    /// <summary>
    /// Holds only the files requested through GetFileInfo in this run, one entry per key; a
    /// repeated key keeps the latest info.
    /// </summary>
    public IEnumerable<HashFileInfo> GetSavedFileInfo() => _savedHashInfos.Values;

    public HashFileInfo GetFileInfo(QueryRequest queryRequest)
    {
        // The sanitized key is used both to look up the previous record and as the name of the
        // hash file, so lookup and persistence agree on the same string.
        var fileKey = PathContainment.SanitizeComponent(queryRequest.Key);
        // A key with no previous record gets HashInfo.Empty, so LastHashPath and LastOutputPath
        // are empty strings for new files.
        var hashInfo = _hashInfos.GetValueOrDefault(fileKey, HashInfo.Empty);
        var res = CreateFileInfo(fileKey, queryRequest.FileKey, _operationConfigurationProvider.CompressionType.Extension, hashInfo);

        _savedHashInfos[res.Key] = res;

        return res;
    }

    /// <summary>
    /// Keys from the previous run that were never requested in this run, kept in the order their
    /// hash files were listed; each key doubles as the file key for the output paths.
    /// </summary>
    public IReadOnlyCollection<HashFileInfo> GetDeletedInfo() =>
        _hashInfosOrdered.Where(x => !_savedHashInfos.ContainsKey(x))
            .Select(x => CreateFileInfo(x, x, _operationConfigurationProvider.CompressionType.Extension, _hashInfos[x])).ToList();

    /// <summary>
    /// Writes one "{key}.json" record per file requested in this run, then deletes every other file
    /// in the hash folder, so records of deleted keys do not carry into the next run.
    /// </summary>
    public void UpdateInfoFiles()
    {
        // Collects full paths as written so the cleanup pass below can compare them with
        // Directory.GetFiles results.
        var savedPaths = new HashSet<string>(_savedHashInfos.Values.Count);

        foreach (var hashFileInfo in _savedHashInfos.Values)
        {
            var hashFilePath = PathContainment.Resolve(_hashFolderPath, hashFileInfo.Key + ".json");
            // Paths are stored relative to the working folder with '/' so the record still
            // resolves after the working folder moves; ToAbsolute reverses this on load.
            var hashJson = JsonConvert.SerializeObject(new HashInfo(ToWorkingFolderRelative(hashFileInfo.HashPath), ToWorkingFolderRelative(hashFileInfo.OutputPath)), Formatting.Indented);

            File.WriteAllText(hashFilePath, hashJson);

            savedPaths.Add(hashFilePath);
        }

        // The listing is materialized with ToList before any file is deleted.
        foreach (var filePath in Directory.GetFiles(_hashFolderPath).Where(x => !savedPaths.Contains(x)).ToList())
        {
            File.Delete(filePath);
        }
    }

    /// <summary>
    /// Creates the folders first, because LoadInfos reads the hash folder and needs it to exist.
    /// </summary>
    private (string hashFolderPath, string ingestionFolderPath, IReadOnlyDictionary<string, HashInfo>, IReadOnlyCollection<string>) Initialize()
    {
        var (hashFolderPath, ingestionFolderPath) = CreateDirectory();
        var (hashInfos, hashInfosOrdered) = LoadInfos(hashFolderPath);

        return (hashFolderPath, ingestionFolderPath, hashInfos, hashInfosOrdered);
    }

    private (IReadOnlyDictionary<string, HashInfo>, IReadOnlyCollection<string>) LoadInfos(string path)
    {
        // Each file's name without its extension becomes the key; a file whose JSON deserializes
        // to null is skipped.
        var hashInfos = Directory.GetFiles(path)
            .Select(p =>
            {
                var hashInfo = JsonConvert.DeserializeObject<HashInfo>(File.ReadAllText(p, Encoding.UTF8));

                return (key: Path.ChangeExtension(Path.GetFileName(p), null), hashInfo);
            })

            .Where(x => x.hashInfo is not null)
            .Select(x => (x.key, hashInfo: ToAbsolute(x.hashInfo!)))
            .ToList();

        // Keys come from file names in one folder and so are unique; the separate ordered list
        // keeps GetDeletedInfo output in listing order.
        var hashInfosDictionary = hashInfos.ToDictionary(x => x.key, x => x.hashInfo);
        var hashInfosOrdered = hashInfos.Select(x => x.key).ToList();

        return (hashInfosDictionary, hashInfosOrdered);
    }

    // Convert persisted (portable, working-folder-relative) hash paths back into the absolute form
    // the rest of the ingestion pipeline expects. Every path is resolved against the same current
    // working folder it is compared to later, so a replayed hash file keeps working when the working
    // folder moves.
    private HashInfo ToAbsolute(HashInfo info) =>
        new(ResolveAgainstWorkingFolder(info.HashPath), ResolveAgainstWorkingFolder(info.OutputPath));

    // A stored path is first rebased onto the configured source data folder when it contains that
    // folder (this also covers rooted paths written by older versions). Otherwise a relative path is
    // joined under the working folder, and a rooted one is kept as it is.
    private string ResolveAgainstWorkingFolder(string path)
    {
        // An empty path, such as from HashInfo.Empty, stays empty.
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        var anchored = RebaseOnDataSourceFolder(path);

        if (anchored is not null)
        {
            return anchored;
        }

        var aligned = NormalizeSeparators(path);

        if (Path.IsPathRooted(aligned))
        {
            // A rooted path that did not contain the source folder is returned as originally
            // stored, not the separator-normalized copy.
            return path;
        }

        var combined = Path.GetFullPath(Path.Combine(_operationConfigurationProvider.WorkingFolder, aligned));

        // A portable path must still resolve inside the working folder; one that climbs out is
        // rejected, while a genuine absolute path is untouched above.
        if (!IsInsideWorkingFolder(combined))
        {
            // An empty result means the stored path is discarded instead of pointing outside the
            // working folder.
            return string.Empty;
        }

        return combined;
    }

    /// Rebases a stored path onto the configured source data folder when it actually lives under it.
    /// The stored path carries the source folder (for example "test/odbc/meta/Sakila2/customer.csv")
    /// but not its parent (the working folder), so the source folder is located as a contiguous run of
    /// directory segments (single or multi-segment). The trailing run of stored segments after it is
    /// re-joined under the working folder, keeping the whole source subtree.
    private string? RebaseOnDataSourceFolder(string path)
    {
        // The source folder path may use either separator; splitting on both lets it match paths
        // written on another platform.
        var anchorSegments = SplitSegments(_operationInput.GetFolderPath());

        if (anchorSegments.Length == 0)
        {
            return null;
        }

        var pathSegments = SplitSegments(path);

        // Prefer the deepest occurrence so a working-folder name that repeats later in the stored path
        // (for example "test/odbc/test/odbc/meta/...") resolves to the most-specific source subtree.
        for (var start = pathSegments.Length - anchorSegments.Length; start >= 0; start--)
        {
            if (!StartsWithAnchor(pathSegments, anchorSegments, start))
            {
                continue;
            }

            // Resolve only the relative segments under the source folder. Re-reading the original path
            // would join any rooted prefix before the match as a second root and let a later rooted
            // segment override the working folder; the segments carry no rooted form, so they always
            // join strictly beneath the working folder.
            var combined = Path.GetFullPath(Path.Combine(_operationConfigurationProvider.WorkingFolder, Path.Combine(pathSegments[start..])));

            // The source folder is configured and trusted, but keep the same invariant as the other
            // tiers: a resolved path must still live inside the working folder.
            if (!IsInsideWorkingFolder(combined))
            {
                return null;
            }

            return combined;
        }

        return null;
    }

    /// True when the path segments starting at <paramref name="start"/> match the anchor segments exactly.
    private static bool StartsWithAnchor(string[] pathSegments, string[] anchorSegments, int start)
    {
        for (var offset = 0; offset < anchorSegments.Length; offset++)
        {
            if (!string.Equals(pathSegments[start + offset], anchorSegments[offset], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// Splits a path into its non-empty segments using either legacy separator.
    private static string[] SplitSegments(string path) =>
        path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    // Persist a path relative to the working folder using '/' (portable, not machine-specific). Anything
    // that cannot be safely reduced (empty, still rooted, or climbing above the working folder)
    // is stored verbatim so it still resolves, just without the portability gain.
    private string ToWorkingFolderRelative(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        var relative = Path.GetRelativePath(_operationConfigurationProvider.WorkingFolder, path);

        // GetRelativePath returns a rooted path when the two paths share no root, such as another
        // drive.
        if (Path.IsPathRooted(relative) || EscapesRoot(relative))
        {
            return path;
        }

        return relative.Replace(Path.DirectorySeparatorChar, PortableSeparator);
    }

    /// True only when the path lies strictly under the working folder, so the caller keeps writing
    /// inside its configured footprint.
    private bool IsInsideWorkingFolder(string absolutePath)
    {
        // Trimming the trailing separator and adding exactly one below means a sibling such as
        // "work2" does not match "work", and the working folder itself is not counted as inside.
        var workingFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_operationConfigurationProvider.WorkingFolder));

        return absolutePath.StartsWith(workingFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// True for ".." traversal.
    private static bool EscapesRoot(string relativePath) =>
        relativePath == ParentSegment || relativePath.StartsWith(ParentSegment + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    /// Normalizes both slash flavors to the platform separator. On Linux a backslash is an ordinary
    /// filename character, so a path written on Windows ("test\a\b\c.json") would otherwise resolve
    /// to one literal filename instead of the persisted output.
    private static string NormalizeSeparators(string path) =>
        path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

    private (string hashFolderPath, string ingestionFolderPath) CreateDirectory()
    {
        // The run folder lives under the source folder inside the working folder;
        // PathContainment.Resolve joins them.
        var workingFolder = PathContainment.Resolve(_operationConfigurationProvider.WorkingFolder, _operationInput.GetFolderPath());

        var hashFolderPath = Path.Combine(workingFolder, "!Hash");
        // The hash folder is kept across runs and only created when missing.
        Directory.CreateDirectory(hashFolderPath);

        var ingestionFolderPath = Path.Combine(workingFolder, "Ingestion#" + _operationInput.IngestionRunKey);

        // A run folder left by an earlier attempt with the same run key is removed so no stale
        // outputs mix into this run.
        if (Directory.Exists(ingestionFolderPath))
        {
            Directory.Delete(ingestionFolderPath, true);
        }

        Directory.CreateDirectory(ingestionFolderPath);

        return (hashFolderPath, ingestionFolderPath);
    }

    private string GetFilePath(string fileKey)
    {
        return PathContainment.Resolve(IngestionFolderPath, PathContainment.SanitizeComponent(fileKey));
    }

    private HashFileInfo CreateFileInfo(string key, string fileKey, string extension, HashInfo hashInfo)
    {
        var filePath = GetFilePath(fileKey);

        return new HashFileInfo(key, hashInfo)
        {
            OutputPath = $"{filePath}.json{extension}",
            HashPath = $"{filePath}.hash{extension}",
            DiffAddedPathCreator = batchNumber => $"{filePath}#{batchNumber:000}#added.json{extension}",
            DiffDeletedPathCreator = batchNumber => $"{filePath}#{batchNumber:000}#deleted.json{extension}"
        };
    }
}
