namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
/// Normalizes configured endpoint URLs: trims whitespace and trailing slashes
/// and defaults to https when no http(s) scheme is given.
/// </summary>
internal static class ConfiguredUrl
{
    public static string WithHttpsDefault(string url)
    {
        url = url.Trim().TrimEnd('/');

        if (!HasHttpScheme(url))
        {
            return $"https://{url}";
        }

        return url;
    }

    private static bool HasHttpScheme(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
