namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Values of the WorkspaceTypes setting, written in lowercase, and workspace types as the Power BI
/// admin API sends them.
/// </summary>
public static class MicrosoftFabricWorkspaceType
{
    public const string Standard = "standard";
    public const string Premium = "premium";
    public const string AdminWorkspace = "AdminWorkspace";
    // A shared (app) workspace; the API types it "Workspace".
    public const string AppWorkspace = "Workspace";
}

/// <summary>
/// Workspace state strings, capitalised as the API sends them.
/// </summary>
public static class MicrosoftFabricWorkspaceState
{
    public const string Deleted = "Deleted";
}
