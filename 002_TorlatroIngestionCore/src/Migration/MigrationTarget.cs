using System;
using System.Diagnostics.CodeAnalysis;

namespace Torlatro.Ingestion.Core.Migration;

/// <summary>
///     Resolves the configured migration target into the absolute base URL the
///     forwarding client is pinned to.
/// </summary>
public static class MigrationTarget
{
    /// <summary>
    ///     Parses <paramref name="target"/> as an absolute http(s) URI. No rewriting
    ///     is performed.
    /// </summary>
    public static bool TryResolve(string target, [NotNullWhen(true)] out Uri targetUri)
    {
        targetUri = null;

        // Relative strings, null and empty input fail here.
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Schemes other than http and https, such as file or ftp, are rejected so the client can
        // only be pinned to a web host.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        targetUri = uri;
        return true;
    }
}
