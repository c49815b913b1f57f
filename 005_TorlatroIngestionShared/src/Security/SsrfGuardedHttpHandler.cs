using System.Net;
using System.Net.Sockets;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Puts the SSRF check at connect time: every connection a guarded handler opens resolves its host,
/// refuses it when any address is refused, and connects to an address that was checked, so a DNS
/// answer that changes between the check and the connect cannot slip through.
/// </summary>
public static class SsrfGuardedHttpHandler
{
    public static SocketsHttpHandler Guard(
        SocketsHttpHandler handler,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        handler.ConnectCallback = async (context, ct) =>
        {
            var host = context.DnsEndPoint.Host;
            var addresses = await SsrfInspector.ValidateHostAsync(host, ct);

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
        return handler;
    }

    public static HttpMessageHandler CreateLenient() => Guard(new SocketsHttpHandler());
}
