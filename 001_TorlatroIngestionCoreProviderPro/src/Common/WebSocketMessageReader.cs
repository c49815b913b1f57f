using System.Net.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Reads one JSON message off a WebSocket frame by frame, so an open connection that stops
///     sending fails after a stall instead of holding the operation timeout - which a
///     subscription has to lift - forever. The platform control plane exists for this: a
///     scan that never reports is one a tenant sees as stuck, so a stalled stream is a failed
///     attempt and a reconnect, not a hung one
/// </summary>
public static class WebSocketMessageReader
{
    /// <summary>
    ///     Sized for control-plane messages: a frame longer than this is fragmented, never
    ///     allocated in one piece
    /// </summary>
    private const int FrameBufferSize = 8192;

    /// <summary>
    ///     Receives frames until a complete message arrived and parses it as JSON. A silent peer
    ///     fails after <paramref name="stallTimeout"/> with <see cref="StreamStalledException"/>;
    ///     a close frame fails with <see cref="WebSocketException"/>. Any other failure is the
    ///     socket's own and propagates unchanged into the provider's reconnect handling
    /// </summary>
    public static async Task<JToken> ReceiveJsonAsync(
        WebSocket socket,
        TimeSpan stallTimeout,
        TimeProvider timeProvider,
        CancellationToken ct)
    {
        // One buffer is reused for every frame; each frame's bytes are copied into the message
        // stream before the next receive overwrites them.
        var buffer = new byte[FrameBufferSize];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            // The stall timer restarts for every frame, so a long message that keeps arriving
            // never stalls out as a whole.
            result = await ReceiveFrameWithinStall(socket, buffer, stallTimeout, timeProvider, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new WebSocketException(
                    WebSocketError.ConnectionClosedPrematurely,
                    "WebSocket closed by server: " + result.CloseStatusDescription);
            }

            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        // Rewound so the JSON reader parses from the first byte written.
        message.Position = 0;
        using var reader = new JsonTextReader(new StreamReader(message, System.Text.Encoding.UTF8));
        return JToken.ReadFrom(reader);
    }

    /// <summary>
    ///     One frame under a fresh stall timeout. The caller's token still cancels, and the
    ///     enforcer's own timer is told apart from it by re-checking the caller's token
    /// </summary>
    private static async Task<WebSocketReceiveResult> ReceiveFrameWithinStall(
        WebSocket socket,
        byte[] buffer,
        TimeSpan stallTimeout,
        TimeProvider timeProvider,
        CancellationToken ct)
    {
        // The stall timer runs on the injected TimeProvider, so a test can advance time instead of
        // waiting.
        using var stall = new CancellationTokenSource(stallTimeout, timeProvider);
        using var receive = CancellationTokenSource.CreateLinkedTokenSource(ct, stall.Token);
        try
        {
            return await socket.ReceiveAsync(new ArraySegment<byte>(buffer), receive.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new StreamStalledException(stallTimeout);
        }
    }
}
