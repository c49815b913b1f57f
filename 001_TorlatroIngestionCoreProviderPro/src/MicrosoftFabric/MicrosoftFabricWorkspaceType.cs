namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Values of the WorkspaceTypes setting, written in lowercase.
/// </summary>
public static class MicrosoftFabricWorkspaceType
{
    public const string Standard = "standard";
    public const string Premium = "premium";
}

/// <summary>
/// Workspace state strings, capitalised as the API sends them.
/// </summary>
public static class MicrosoftFabricWorkspaceState
{
    public const string Deleted = "Deleted";
}
