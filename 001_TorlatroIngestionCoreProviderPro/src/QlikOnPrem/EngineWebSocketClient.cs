using System.Net.WebSockets;
using Torlatro.Ingestion.Shared;
using Newtonsoft.Json.Linq;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// WebSocket client for Qlik Sense Engine API.
/// Connects to wss://host/app/{appId} and sends JSON-RPC requests.
/// </summary>
public sealed class EngineWebSocketClient : IDisposable
{
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan KeepAlivePingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan KeepAlivePongTimeout = TimeSpan.FromSeconds(30);

    private readonly string _host;
    private readonly int _port;
    private readonly string _appId;
    private readonly QlikSenseOnPremConnectionOptions _options;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _stallTimeout;
    private readonly TimeProvider _timeProvider;
    private WebSocket? _ws;
    private int _requestId;

    public EngineWebSocketClient(
        QlikSenseOnPremConnectionOptions options,
        string appId,
        TimeSpan? connectTimeout = null,
        TimeSpan? stallTimeout = null)
    {
        // Strip scheme and any trailing slash so the wss:// URI below is clean
        // whether Host is 'localhost' or 'http://localhost//'.
        var h = options.Host.TrimEnd('/');
        // Only an http or https prefix is stripped, case-insensitively; any path after the host
        // stays and ends up in the URI.
        if (h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) h = h[8..];
        else if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) h = h[7..];
        _host = h;
        _port = options.EnginePort;
        _appId = appId;
        _options = options;
        _connectTimeout = connectTimeout ?? DefaultConnectTimeout;
        // Per-message stall timeout; defaults to the shared WebSocket stall window.
        _stallTimeout = stallTimeout ?? ProviderHttpTimeouts.WebSocketStall;
        // The public constructor always uses the real clock; only the test constructor can replace
        // it.
        _timeProvider = TimeProvider.System;
    }

    /// <summary>
    /// Test seam: wraps an already-connected <see cref="WebSocket"/> so a test can drive
    /// <see cref="SendRequestAsync"/> without the TLS/TCP handshake (<see cref="ConnectAsync"/> would),
    /// with the stall timeout supplied directly. <paramref name="timeProvider"/> defaults to the real clock;
    /// a test injects a virtual one to drive the elapsed-time guard deterministically.
    /// </summary>
    internal EngineWebSocketClient(QlikSenseOnPremConnectionOptions options, string appId,
        WebSocket connectedSocket, TimeSpan? stallTimeout = null, TimeProvider? timeProvider = null)
        : this(options, appId, stallTimeout: stallTimeout)
    {
        // The socket is taken as already open, so SendRequestAsync can run without ConnectAsync;
        // disposing this client disposes it too.
        _ws = connectedSocket;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Connect to Engine WebSocket endpoint.</summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        var ws = new ClientWebSocket();
        // The field is set before connecting so Dispose still releases the socket if the connect
        // throws or times out.
        _ws = ws;

        // Keep-alive frames so a read that legitimately exceeds the stall window because the
        // engine is busy is not mistaken for a dead connection. Trip on a missing pong only.
        ws.Options.KeepAliveInterval = KeepAlivePingInterval;
        ws.Options.KeepAliveTimeout = KeepAlivePongTimeout;

        // Windows auth sends the process credentials. Otherwise a client certificate plus the
        // X-Qlik-User header identify the user, and a missing certificate fails before any network
        // call.
        if (_options.IsWindowsAuth)
        {
            ws.Options.UseDefaultCredentials = true;
        }
        else
        {
            if (string.IsNullOrEmpty(_options.ClientCertificate))
                throw new InvalidOperationException("Certificate authentication requires ClientCertificate to be set.");

            ws.Options.ClientCertificates.Add(_options.LoadClientCertificate());
            ws.Options.SetRequestHeader("X-Qlik-User", $"UserDirectory={_options.UserDirectory}; UserId={_options.UserId}");
        }

        // A null callback leaves the platform's default server-certificate validation in place.
        var callback = _options.CreateServerCertificateValidationCallback();
        if (callback is not null)
            ws.Options.RemoteCertificateValidationCallback = callback;

        var uri = new Uri($"wss://{_host}:{_port}/app/{_appId}");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect timeout only bounds the handshake; the linked source is disposed when it
        // completes, so later reads are not cut off by it.
        cts.CancelAfter(_connectTimeout);
        await ws.ConnectAsync(uri, cts.Token);
    }

    /// <summary>
    /// Read and ignore one unsolicited frame, such as the OnConnected notification the engine
    /// pushes after the connection opens.
    /// </summary>
    public async Task DrainNotificationsAsync(CancellationToken ct = default)
    {
        await ReceiveMessageAsync(ct);
    }

    /// <summary>Send a JSON-RPC request and wait for the response, skipping notifications.</summary>
    public async Task<JToken> SendRequestAsync(string method, JToken parameters, int handle = -1, CancellationToken ct = default)
    {
        // This check also covers a socket that was never connected, since a null socket yields a
        // null state.
        if (_ws?.State != WebSocketState.Open)
            throw new QlikEngineTransportException("WebSocket is not connected.");

        // Ids start at 1 and only increase on this instance, so a reply can be matched to the
        // request just sent. Concurrent calls on one client are not coordinated.
        _requestId++;
        var requestId = _requestId;

        var request = new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = requestId,
            ["handle"] = handle,
            ["method"] = method,
            ["params"] = parameters ?? new JArray(),
        };

        var bytes = Encoding.UTF8.GetBytes(request.ToString());
        // The stall clock starts before the send, so a slow send counts against the same window as
        // waiting for the reply.
        var sentAt = _timeProvider.GetTimestamp();
        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);

        // Read messages until we get our response (skip notifications). A transport stall on the
        // read surfaces as the typed QlikEngineTransportException, never a raw cancellation.
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Each read has its own stall timeout, but the elapsed-time check below bounds the
            // whole wait for a reply.
            var response = await ReceiveMessageAsync(ct);

            // Check if this is our response
            if (SafeJson.Val<int>(response["id"]) is { } respId && respId == requestId)
            {
                // An error reply becomes QlikEngineRequestException, which the failure classifier
                // treats as a definite answer and never retries.
                if (response["error"] is not null)
                    throw new QlikEngineRequestException(method, response["error"]);

                // A reply without a result yields null rather than throwing.
                return response["result"];
            }

            // If response has no "id", it's a notification - skip it, but don't let the guard
            // be beaten forever by a stream of notifications that never carry our id.
            if (_timeProvider.GetElapsedTime(sentAt) > _stallTimeout)
                throw new QlikEngineTransportException($"No response to {method} within {_stallTimeout}, only notifications.");
        }
    }

    private async Task<JToken> ReceiveMessageAsync(CancellationToken ct)
    {
        try
        {
            // A per-message stall timeout layered inside the operation CancellationToken, with
            // keep-alive ping frames inherited from the socket: a read against a dead connection
            // fails with a typed transport fault instead of hanging a long cancellable call.
            return await WebSocketMessageReader.ReceiveJsonAsync(_ws!, _stallTimeout, _timeProvider, ct);
        }
        catch (StreamStalledException ex)
        {
            // A stall or a premature close becomes the typed transport exception, which the
            // failure classifier counts as transient. Other WebSocket errors propagate unchanged.
            throw new QlikEngineTransportException(ex.Message);
        }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            // A pong timeout or a dropped connection.
            throw new QlikEngineTransportException(ex.Message);
        }
    }

    /// <summary>Gracefully close the WebSocket.</summary>
    public async Task CloseAsync(CancellationToken ct = default)
    {
        // Closing a socket that is not open is skipped, so CloseAsync can be called after a
        // failure without throwing.
        if (_ws?.State == WebSocketState.Open)
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", ct);
    }

    public void Dispose()
    {
        _ws?.Dispose();
    }
}
