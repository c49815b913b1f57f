using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for one tab of an app's load script. UniqueId is AppId and the tab's index joined by a
/// hyphen; the text before the first tab marker has no name.
/// </summary>
public class QlikScriptSection : IRowable
{
    public string? AppId { get; set; }
    public int Index { get; set; }
    public string? Name { get; set; }
    public string Text { get; set; } = "";
    public int LineCount { get; set; }

    public string UniqueId => AppId + "-" + Index;

    public object?[] ToRow() => [UniqueId, AppId, Index, QlikNames.NameOr(Name, UniqueId), Text, LineCount];
}
