using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

// The names the engine can give a STORE it refused to pin to a table name. Module-internal.
internal static class QlikStoreRefusal
{
    /// <summary>
    /// Reason texts recorded when a STORE is not tied to a table name; each names the condition
    /// that blocked it.
    /// </summary>
    public const string InBlock = "inside a control block";
    public const string Untrackable = "after an untrackable statement";
    public const string ReusedName = "table name reloaded without a DROP";
    public const string MayBeOverwritten = "file an unreadable STORE may also write";
    public const string NotStraightLine = "script not straight-line";
}
