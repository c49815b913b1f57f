namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Option-source keys and the workspace → <see cref="ProviderOption" /> mapping the Fabric and
///     PowerBI providers share. Shaping the REST workspace list lives in one place so the two
///     providers cannot drift on which workspaces a tenant is shown apart from a wire field the
///     two APIs spell differently
/// </summary>
internal static class WorkspaceOptionSources
{
    /// <summary>Source key the Fabric provider registers the workspace list under</summary>
    public const string Fabric = "fabric.workspaces";

    /// <summary>Source key the PowerBI provider registers the workspace list under</summary>
    public const string PowerBi = "powerbi.workspaces";

    /// <summary>
    /// A type equal to this, or a missing type, counts as a regular workspace; any other type is
    /// dropped.
    /// </summary>
    private const string SharedType = "Workspace";
    private const string DeletedState = "Deleted";

    /// <summary>
    ///     Only regular workspaces - not the personal "My workspace" collections, which can hold
    ///     nothing a provider scans and do not exist on the tenant's side - and only the ones not
    ///     marked deleted, since a deleted workspace is only listed until its retention runs out
    /// </summary>
    /// <param name="workspaces">Workspace name, workspace type and workspace state, as their providers name them</param>
    public static IReadOnlyList<ProviderOption> ToOptions(
        IEnumerable<(string Name, string? Type, string? State)> workspaces)
    {
        // Names are de-duplicated exactly and sorted without regard to case, then by exact
        // spelling, so "a" and "A" both appear in a stable order.
        return workspaces
            .Where(w => !string.IsNullOrWhiteSpace(w.Name))
            .Where(w => string.IsNullOrEmpty(w.Type) || w.Type == SharedType)
            .Where(w => !string.Equals(w.State, DeletedState, StringComparison.OrdinalIgnoreCase))
            .Select(w => w.Name)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .Select(name => new ProviderOption { Value = name, Label = name, HasChildren = false })
            .ToList();
    }
}
