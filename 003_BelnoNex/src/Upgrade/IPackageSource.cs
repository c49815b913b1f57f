using System.Threading;
using System.Threading.Tasks;

namespace BelnoNex.Upgrade;

/// <summary>
/// Abstraction over the package feed used by the upgrade. Two surfaces:
/// <list type="bullet">
/// <item><description><see cref="GetRemoteSha1Async"/> — the SHA-1 of the feed's package.</description></item>
/// <item><description><see cref="DownloadAsync"/> — fetches the package to <paramref name="destinationPath"/>.</description></item>
/// </list>
/// </summary>
internal interface IPackageSource
{
    /// <summary>
    /// Nullable return allows the feed to report no hash for the package, so callers must handle a
    /// missing value.
    /// </summary>
    Task<string?> GetRemoteSha1Async(string package, CancellationToken ct);
    /// <summary>
    /// Returns a string rather than void, so callers should take the returned value instead of
    /// assuming destinationPath.
    /// </summary>
    Task<string?> DownloadAsync(string package, string destinationPath, CancellationToken ct);
}
