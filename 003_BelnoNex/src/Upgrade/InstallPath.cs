namespace BelnoNex.Upgrade;

using Torlatro.Ingestion.Shared.Security;

/// <summary>Resolves package paths against the install folder, refusing any that would leave it.</summary>
internal static class InstallPath
{
    public static bool TryResolve(string installFolder, string relativePath, out string fullPath)
    {
        try
        {
            fullPath = PathContainment.Resolve(installFolder, relativePath);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            fullPath = string.Empty;
            return false;
        }
    }

    /// <summary>Keeps the paths that resolve inside the install folder and reports the others.</summary>
    public static IEnumerable<string> Filter(string installFolder, IEnumerable<string> paths, Action<string> onUnsafe)
    {
        foreach (var path in paths)
        {
            if (TryResolve(installFolder, path, out _))
            {
                yield return path;
            }
            else
            {
                onUnsafe(path);
            }
        }
    }
}
