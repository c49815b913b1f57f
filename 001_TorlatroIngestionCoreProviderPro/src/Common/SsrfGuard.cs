using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Blocks SSRF via provider connection strings. Delegates to SsrfInspector with the
///     open-tenant policy providers historically applied, so the execute-time check and the
///     create/update SSRF guard judge addresses by the same rules. An unparseable URL or a
///     host that does not resolve is rejected as well
/// </summary>
public static class SsrfGuard
{
    /// <summary>
    /// An empty allow list means the policy alone decides, with no per-tenant exceptions.
    /// </summary>
    public static Task ValidateAsync(string url, CancellationToken ct = default) =>
        SsrfInspector.ValidateAsync(url, SsrfPolicy.LENIENT, SsrfAllowList.Empty, ct);
}
