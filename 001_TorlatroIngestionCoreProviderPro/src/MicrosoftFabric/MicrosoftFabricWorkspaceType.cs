namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Values of the WorkspaceTypes setting, written in lowercase, and the workspace types the lineage
/// pass leaves out. Constants, so they can be used in patterns.
/// </summary>
public static class MicrosoftFabricWorkspaceType
{
    public const string Standard = "standard";
    public const string Premium = "premium";
    public const string AdminWorkspace = "AdminWorkspace";
    public const string AppWorkspace = "AppWorkspace";
}

/// <summary>
/// Workspace state strings, capitalised as the API sends them.
/// </summary>
public static class MicrosoftFabricWorkspaceState
{
    public const string Deleted = "Deleted";
}
