/*
 * Holds one app variable and flattens it into a row led by its unique id, with tags comma-joined.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

public class QlikVariable : IRowable
{
    public string? AppId { get; set; }
    public string? VariableName { get; set; }
    public string? Definition { get; set; }
    public string? Description { get; set; }
    public bool IsScriptCreated { get; set; }
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// A null part concatenates as empty, so app "a1" with no name gives "a1-".
    /// </summary>
    public string UniqueId => AppId + "-" + VariableName;

    public object?[] ToRow() => [UniqueId, AppId, QlikNames.NameOr(VariableName, UniqueId), Definition, Description, QlikRowValues.YesNo(IsScriptCreated), string.Join(",", Tags)];
}
