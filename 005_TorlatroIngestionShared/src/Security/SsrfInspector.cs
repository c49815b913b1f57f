using System.Net;
using System.Net.Sockets;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Judges whether a URL or an address may be reached from the runtime. Loopback, private, link-local,
/// CGNAT, unspecified, multicast and cloud-metadata targets are refused, and so are URLs that do not
/// parse or hosts that do not resolve.
/// </summary>
public static class SsrfInspector
{
    private static readonly string[] MetadataHosts = ["metadata.google.internal", "metadata", "instance-data"];

    public static async Task ValidateAsync(string url, SsrfPolicy policy, SsrfAllowList allowList, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new UnauthorizedAccessException($"The URL '{LogSafeUri.Describe(url)}' is not an absolute http(s) URL.");
        }

        await ValidateHostAsync(uri.IdnHost, ct);
    }

    /// <summary>Resolves the host and returns its addresses when every one of them may be reached.</summary>
    public static async Task<IPAddress[]> ValidateHostAsync(string host, CancellationToken ct = default)
    {
        var name = host.Trim('[', ']').TrimEnd('.');
        if (MetadataHosts.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException($"The host '{name}' is a cloud metadata service.");
        }

        IPAddress[] addresses;
        if (IPAddress.TryParse(name, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            try
            {
                addresses = await Dns.GetHostAddressesAsync(name, ct);
            }
            catch (SocketException e)
            {
                throw new UnauthorizedAccessException($"The host '{name}' does not resolve.", e);
            }
        }

        if (addresses.Length == 0)
        {
            throw new UnauthorizedAccessException($"The host '{name}' does not resolve.");
        }

        foreach (var address in addresses)
        {
            if (IsRefused(address))
            {
                throw new UnauthorizedAccessException($"The host '{name}' resolves to {address}, an address that may not be reached.");
            }
        }

        return addresses;
    }

    private static bool IsRefused(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0                                   // unspecified / "this network"
                   || b[0] == 10                               // private
                   || b[0] == 172 && (b[1] & 0xF0) == 16       // private
                   || b[0] == 192 && b[1] == 168               // private
                   || b[0] == 169 && b[1] == 254               // link-local, cloud metadata
                   || b[0] == 100 && (b[1] & 0xC0) == 64       // CGNAT
                   || b[0] >= 224;                             // multicast, reserved, broadcast
        }

        var v6 = address.GetAddressBytes();
        return address.Equals(IPAddress.IPv6Any)
               || address.IsIPv6LinkLocal
               || address.IsIPv6SiteLocal
               || address.IsIPv6Multicast
               || (v6[0] & 0xFE) == 0xFC;                      // unique local, incl. fd00:ec2::254
    }
}

/// <summary>Per-tenant exceptions to the address check; callers pass only the empty list.</summary>
public sealed class SsrfAllowList
{
    public static SsrfAllowList Empty { get; } = new();
}
