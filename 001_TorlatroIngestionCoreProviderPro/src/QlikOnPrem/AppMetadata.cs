using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// What one engine session read from an app: its catalogue objects, its data model, its lineage and
/// what the script parser pulled out of its load script. RawScript is set only when includes were
/// resolved.
/// </summary>
internal sealed record AppMetadata
{
    public required QlikApp App { get; init; }
    public List<QlikSheet> Sheets { get; init; } = [];
    public List<QlikTable> Tables { get; init; } = [];
    public List<QlikMasterMeasure> MasterMeasures { get; init; } = [];
    public List<QlikMasterDimension> MasterDimensions { get; init; } = [];
    public List<QlikVariable> Variables { get; init; } = [];
    public List<QlikBookmark> Bookmarks { get; init; } = [];
    public JArray? Lineage { get; init; }
    public List<QlikScriptSection> ScriptSections { get; init; } = [];
    public Dictionary<string, QlikScriptTableSource> ScriptTableSources { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<QlikScriptStoreTarget> ScriptStoreTargets { get; init; } = [];
    public List<QlikScriptResidentLoad> ScriptResidentLoads { get; init; } = [];
    public QlikIncludeStats Includes { get; init; } = new();
    public string? RawScript { get; init; }
    public Dictionary<string, string> IncludeContents { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<QlikScriptSqlSource> ScriptSqlSources { get; init; } = [];
    public List<QlikScriptFileSource> ScriptFileSources { get; init; } = [];
    public List<QlikScriptFileSource> ScriptFileReads { get; init; } = [];
}
