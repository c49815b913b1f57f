using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// The raw scraped corpus for the lineage engine: per-app load scripts (raw and parsed), writer scripts,
/// QVD headers with their lineage, app tables, per-app lineage, the QRS app list and the connections.
/// </summary>
internal sealed partial class QlikLineageCorpus
{
    // Integer counters only - no script/field content, so they are safe to emit.
    public const string FolderName = "qlik-corpus";

    public int AppScripts => _appScripts.Count;
    public int WriterScripts => _writerScripts.Count;
    public int Headers => _headers.Count;

    private sealed record QrsApp
    {
        public string? id { get; init; }
        public string? name { get; init; }
        public string? stream { get; init; }
        public string? published { get; init; }
        public string? lastReloadTime { get; init; }
        public string? modifiedDate { get; init; }
    }
    /// <summary>
    /// A fresh random salt per instance, so pseudonyms match only within one dump and cannot be
    /// joined across dumps.
    /// </summary>
    private readonly string _salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private readonly SortedDictionary<string, (string Raw, string Parsed)> _appScripts = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, JToken> _appLineage = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, List<object>> _appTables = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, (string Raw, string Spliced)> _writerScripts = new(StringComparer.Ordinal);
    private readonly List<QlikQvdHeader> _headers = [];
    private readonly List<QrsApp> _apps = [];
    private IReadOnlyCollection<QlikDataConnection> _connections = Array.Empty<QlikDataConnection>();
    /// <summary>
    /// Case-insensitive, so a directory differing only in case from one taken off a connection name
    /// still counts as known.
    /// </summary>
    private readonly HashSet<string> _userDirs = new(StringComparer.OrdinalIgnoreCase);

    public void SetConnections(IReadOnlyCollection<QlikDataConnection> connections) => Guarded(() =>
    {
        _connections = connections;
        // Rebuilt from scratch on each call, so only directories from the latest connection list
        // decide what gets pseudonymised.
        _userDirs.Clear();
        foreach (var c in connections.Select(c => c.Name).OfType<string>())
        {
            // Only a suffix at the very end of a connection name registers a directory;
            // OwnerAnywhere later matches that shape anywhere in text.
            var m = OwnerSuffix().Match(c);
            if (m.Success) _userDirs.Add(m.Groups["dir"].Value);
        }
    });

    public void SetApps(JArray rawApps) => Guarded(() =>
    {
        // Cleared first, so a second call replaces the app list instead of appending to it.
        _apps.Clear();
        foreach (var a in rawApps.OfType<JObject>())
            _apps.Add(new QrsApp
            {
                id = a["id"]?.ToString(),
                name = a["name"]?.ToString(),
                stream = (a["stream"] as JObject)?["name"]?.ToString(),
                published = a["published"]?.ToString(),
                lastReloadTime = a["lastReloadTime"]?.ToString(),
                modifiedDate = a["modifiedDate"]?.ToString()
            });
    });

    /// <summary>
    /// A repeated app id overwrites the earlier script; it is not added twice.
    /// </summary>
    public void AddAppScript(string appId, string raw, string parsed) => Guarded(() => _appScripts[appId] = (raw, parsed));
    /// <summary>
    /// Deep-cloned so later edits to the caller's token cannot change what is written out.
    /// </summary>
    public void AddAppLineage(string appId, JToken lineage) => Guarded(() => _appLineage[appId] = lineage?.DeepClone());

    public void AddAppTables(string appId, IEnumerable<QlikTable> tables) => Guarded(() =>
        _appTables[appId] = [.. tables.Select(t => new { t.TableName, t.RowCount, t.FieldCount, t.IsSynthetic })]);
    public void AddWriterScript(string appId, string raw, string spliced) => Guarded(() => _writerScripts[appId] = (raw, spliced));
    /// <summary>
    /// Headers accumulate across calls, with nothing removing duplicates.
    /// </summary>
    public void AddHeaders(IEnumerable<QlikQvdHeader> headers) => Guarded(() => _headers.AddRange(headers));

    /// <summary>A collector failure must not fail the run - this corpus is diagnostic. The first failure is
    /// kept so that a dump that came out incomplete is reported as such.</summary>
    private void Guarded(Action collect)
    {
        try
        {
            collect();
        }
        catch (Exception ex)
        {
            // ??= keeps the first failure only; later ones are dropped.
            CollectFailure ??= $"{ex.GetType().Name}: {ex.Message}";
            // No logger to write to: WriteAsync logs the failure once, next to the dump it could not
            // fully produce, at Warning. Logging from every collector would say the same thing many times.
        }
    }

    /// <summary>The first collector failure, null when every part collected.</summary>
    public string? CollectFailure { get; private set; }

    /// <summary>
    /// Null or empty input returns an empty string. The order is user info in URIs, header secrets,
    /// credentials, e-mail, then owner suffixes, so a key's value is masked before the e-mail and
    /// owner patterns see it.
    /// </summary>
    internal string Scrub(string? text) => string.IsNullOrEmpty(text)
        ? text ?? ""
        : OwnerAnywhere().Replace(Email().Replace(Credential().Replace(HeaderSecret().Replace(
            UriUserInfo.Scrub(text), m => m.Groups["key"].Value + "***"), m => m.Groups["key"].Value + "***"), "***@***"),
            // Only a prefix_user shape whose prefix is a known user directory is pseudonymised;
            // any other prefix is left exactly as it was.
            m => _userDirs.Contains(m.Groups["dir"].Value) ? $"({m.Groups["dir"].Value}_{Pseudonym(m.Groups["user"].Value)})" : m.Value);

    // A connection name's owner suffix holds the user directory and the user id (per-user and Personal).
    [GeneratedRegex(@"\((?<dir>[A-Za-z][A-Za-z0-9.\-]*)_(?<user>[\w.\-]+)\)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex OwnerSuffix();

    /// <summary>
    /// Same pattern as OwnerSuffix without the end anchor, so owner suffixes inside scripts and
    /// statements are matched too.
    /// </summary>
    [GeneratedRegex(@"\((?<dir>[A-Za-z][A-Za-z0-9.\-]*)_(?<user>[\w.\-]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex OwnerAnywhere();

    // Keeps correlation inside one dump: the same user always becomes the same pseudonym.
    private string Pseudonym(string user) =>
        "u" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_salt + "|" + user.ToLowerInvariant()))).Substring(0, 8).ToLowerInvariant();

    public async Task<string?> WriteAsync(string outPath, ILogger logger)
    {
        // Built up front: a directory that cannot be created is the same gap as files that cannot,
        // and the run keeps its result either way.
        var root = Path.Combine(outPath, FolderName);

        try
        {
            // Both subfolders are created before any file is written; a failure here is caught
            // below like any write failure, and the method returns null.
            Directory.CreateDirectory(Path.Combine(root, "apps"));
            Directory.CreateDirectory(Path.Combine(root, "writers"));
        foreach (var kv in _appScripts)
        {
            // Safe maps the app id to a valid file name; two ids that differ only in invalid
            // characters would write to the same file.
            await File.WriteAllTextAsync(Path.Combine(root, "apps", Safe(kv.Key) + ".raw.qvs"),
                Scrub(kv.Value.Raw));
            await File.WriteAllTextAsync(Path.Combine(root, "apps", Safe(kv.Key) + ".parsed.qvs"),
                Scrub(kv.Value.Parsed));
        }
        foreach (var kv in _writerScripts)
        {
            await File.WriteAllTextAsync(Path.Combine(root, "writers", Safe(kv.Key) + ".raw.qvs"),
                Scrub(kv.Value.Raw));
            await File.WriteAllTextAsync(Path.Combine(root, "writers", Safe(kv.Key) + ".spliced.qvs"),
                Scrub(kv.Value.Spliced));
        }

        // Each entry is the engine's explanation of one element of the lineage, scrubbed.
        await WriteJson(root, "app-lineage.json", _appLineage.ToDictionary(kv => kv.Key,
            kv => (((kv.Value as JArray) ?? new JArray()).OfType<JObject>())
                .Select(e => new {
                    discriminator = Scrub(e["qDiscriminator"]?.ToString()),
                    statement = Scrub(e["qStatement"]?.ToString())
                }).ToList()));

        // Written without Scrub: only table name, row and field counts and the synthetic flag are
        // stored.
        await WriteJson(root, "app-tables.json", _appTables);
        await WriteJson(root, "qvd-headers.json", _headers.Select(h => new
        {
            sourceKey = Scrub(h.SourceKey), creatorDoc = Scrub(h.CreatorDoc),
            lineage = h.Lineage.Select(e => new
            {
                discriminator = Scrub(e.Discriminator),
                statement = Scrub(e.Statement)
            }).ToList()
        }).ToList());
        // Host/URL/user are the pattern signal; the passwords inside are scrubbed.
        await WriteJson(root, "connections.json", _connections.Select(c => new
        {
            c.Id, name = Scrub(c.Name), c.ConnectionType,
            connectionString = Scrub(c.ConnectionString)
        }).ToList());

        // App names and stream names are kept, scrubbed.
        await WriteJson(root, "qrs-apps.json", _apps.Select(a => a with
        {
            name = a.name == null ? null : Scrub(a.name),
            stream = a.stream == null ? null : Scrub(a.stream)
        }).ToList());

        // Written after the data files, so a README in the folder shows the earlier writes went
        // through.
        await File.WriteAllTextAsync(Path.Combine(root, "README.txt"),
            "Qlik lineage corpus (DumpLineageCorpus=true). Scrubbed: credential values, e-mail addresses, and the\n" +
            "user id in connection owner suffixes (salted pseudonym, stable within this dump only). The load\n" +
            "scripts themselves are kept. Not part of the upload.\n");

        logger.LogInformation("Qlik lineage corpus: {Apps} app scripts, {Writers} writer scripts, {Headers} QVD headers, {Connections} connections written to {Path}",
            _appScripts.Count, _writerScripts.Count, _headers.Count, _connections.Count, root);

        // A written folder that names the one collector that did not work is a partial result - Warning.
        if (CollectFailure != null)
            logger.LogWarning("Qlik lineage corpus is incomplete: a part could not be collected ({Failure}) - the scan is unaffected", CollectFailure);
        // A non-null path is returned even when a collector failed; only CollectFailure tells the
        // dump is partial.
        return root;
        }
        catch (Exception ex)
        {
            // Any exception, not only IO: nothing else is caught around the caller, so one here would fail the run.
            logger.LogWarning("Qlik lineage corpus could not be written to {Path} ({Type}: {Message}) - the scan is unaffected",
                root, ex.GetType().Name, ex.Message);
            // Null tells the caller that no complete folder was written; files written before the
            // failure remain.
            return null;
        }
    }

    private static Task WriteJson(string root, string name, object value) =>
        File.WriteAllTextAsync(Path.Combine(root, name),
            JsonConvert.SerializeObject(value, Formatting.Indented));

    // Covers key=value and key is value credential shapes, with quoted or bare values.
    [GeneratedRegex(@"(?<key>(?:\b\w*(?:password|passwd|pwd|secret|token|apikey|api_key|userid)\w*|\buid|\bpass|\buser\s*id|\buser\s*name|\busername|\blogin)\b\s*(?:=|\bis\b)\s*)(?<value>""[^""]*""|'[^']*'|[^;,)\]\r\n\s]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Credential();

    // queryHeaders=...; carries a bearer token as free text. Bearer is only scrubbed when a token follows it,
    // because AccessUser(Name "a" Password "b" Type Bearer) must keep its Type clause.
    [GeneratedRegex(@"(?<key>\b(?:queryHeaders|queryParameters|authorization)\s*[=:]\s*)[^;\r\n]*|(?<key>\bbearer\s+)[\w.~+/=\-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HeaderSecret();

    /// <summary>
    /// Needs at least one dot after the @, so user@host without a domain part is left as it is.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every invalid file-name character becomes an underscore; the length stays the same.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
