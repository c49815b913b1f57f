using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// The connect-time SSRF check sees only the proxy when a system proxy is in use: the proxy opens the
/// connection to the target. This warns once at startup when that is the case.
/// </summary>
public static class SsrfProxyCoverage
{
    private static readonly Uri Probe = new("https://203.0.113.1/");

    public static void WarnIfProxied(Serilog.ILogger logger)
    {
        var proxy = HttpClient.DefaultProxy;
        if (proxy.IsBypassed(Probe) || proxy.GetProxy(Probe) is not { } via || via == Probe)
        {
            return;
        }

        logger.Warning("Outgoing requests go through the proxy {Proxy}; the SSRF check sees the proxy's address, not the target's", LogSafeUri.Describe(via));
    }
}
