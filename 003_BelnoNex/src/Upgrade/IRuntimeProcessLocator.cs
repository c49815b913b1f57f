using System.Collections.Generic;

namespace BelnoNex.Upgrade;

/// <summary>
/// Enumerates + terminates runtime processes related to a given install folder. Used by the upgrade to clear the install folder before swapping it.</summary>
internal interface IRuntimeProcessLocator
{
    /// <summary>
    /// Results exclude the caller's own process, going by the name, so the upgrader does not stop
    /// itself.
    /// </summary>
    IReadOnlyList<RuntimeProcess> FindOthers(string installFolder);
    /// <summary>
    /// Reports the outcome as text instead of throwing.
    /// </summary>
    string Terminate(RuntimeProcess process);
}
