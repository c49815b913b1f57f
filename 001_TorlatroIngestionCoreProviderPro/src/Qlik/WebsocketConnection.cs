/*
 * Drives a Qlik engine session over a WebSocket with JSON-RPC 2.0 messages. Each request is
 * numbered, addressed to the handle on top of a stack, and sent as one text message, and its
 * answer is the next JSON message read back within the stall budget. Handles returned in
 * qReturn.qHandle are pushed, so later calls target the newly opened object, and PopHandle steps
 * back to the previous one. ConnectAsync must complete before any request is sent.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

public sealed class WebsocketConnection
{
    private readonly WebSocket _client;
    private readonly Func<CancellationToken, Task> _connect;
    private readonly TimeSpan _connectTimeout;
    // Stall budget for every WebSocket receive.
    private readonly TimeSpan _stallTimeout;
    // Injectable clock for the stall budget.
    private readonly TimeProvider _timeProvider;
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);
    // Application-level keep-alive so a stuck or half-open connection is detected early.
    private static readonly TimeSpan KeepAlivePingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan KeepAlivePongTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Incremented before each request is built, so the first request carries id 1.
    /// </summary>
    int requestId;
    /// <summary>
    /// Stack of handles, starting with the global handle -1. Requests read the last entry, so the
    /// list must not be empty when a request is built.
    /// </summary>
    readonly List<int> handle = [-1];

    public WebsocketConnection(string tenantHostname, string apiKey, string appId, TimeSpan? connectTimeout = null, TimeSpan? stallTimeout = null,
        HttpMessageHandler? handler = null)
        : this(CreateClient(apiKey), stallTimeout)
    {
        var websocketUri = new Uri("wss://" + tenantHostname + "/app/" + appId);
        // This cast holds because CreateClient always returns a ClientWebSocket.
        var client = (ClientWebSocket)_client;
        // The invoker is created with disposeHandler false, so a supplied handler stays owned by
        // the caller and is not disposed with the invoker.
        _connect = ct => client.ConnectAsync(websocketUri, handler is null ? null : new HttpMessageInvoker(handler, false), ct);
        // The chained constructor already set the default timeout and a no-op connect; this body
        // replaces both for a real socket.
        _connectTimeout = connectTimeout ?? DefaultConnectTimeout;
    }

    /// <summary>Seam for proxy tests: wrap an already-connected socket (e.g. a server-side loopback <c>WebSocket</c>/<c>ClientWebSocket</c>) without going through <c>ClientWebSocket.ConnectAsync</c>.</summary>
    internal WebsocketConnection(WebSocket connectedSocket, TimeSpan? stallTimeout = null, TimeProvider? timeProvider = null)
    {
        _client = connectedSocket;
        _connect = _ => Task.CompletedTask;
        _connectTimeout = DefaultConnectTimeout;
        _stallTimeout = stallTimeout ?? ProviderHttpTimeouts.WebSocketStall;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    private static ClientWebSocket CreateClient(string apiKey)
    {
        var c = new ClientWebSocket();
        c.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
        c.Options.KeepAliveInterval = KeepAlivePingInterval;
        c.Options.KeepAliveTimeout = KeepAlivePongTimeout;
        return c;
    }

    public void PopHandle()
    {
        if (this.handle.Count > 0)
            this.handle.RemoveAt(this.handle.Count - 1);
    }

    public async Task ConnectAsync()
    {
        // The token cancels the connect attempt once the timeout elapses, 30 seconds by default.
        using var cts = new CancellationTokenSource(_connectTimeout);
        await _connect(cts.Token);
    }

    private JObject BuildWebsocketRequestDict(string method, JToken? parameters = null)
    {
        var ws_request = new JObject
        {
            { "jsonrpc", "2.0" },
            { "id", requestId },
            { "handle", handle[^1] },
            { "method", method },
            { "params", parameters ?? JObject.Parse("{}") }
        };

        return ws_request;
    }

    private async Task<JToken> SendRequestAsync(JObject requestJson)
    {

        // A socket that is not Open fails at once without sending anything.
        if (_client.State == WebSocketState.Open)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(requestJson.ToString());
            await _client.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);

            // The reply is simply the next message received; its id is not compared with the
            // request's id.
            var result = await ReceiveMessageAsync();
            // on the global handle (-1) the first received message is skipped
            if (requestJson["handle"].Value<int>() == -1) result = await ReceiveMessageAsync();
            // Only the result member is returned, and a reply without one yields null.
            return result["result"];
        }

        throw new Exception("Websocket closed.");
    }

    private Task<JToken> ReceiveMessageAsync()
    {
        // Reads one JSON message through the shared reader, bounded by the stall timeout.
        return WebSocketMessageReader.ReceiveJsonAsync(_client, _stallTimeout, _timeProvider, CancellationToken.None);
    }

    public async Task<JToken> WebsocketSendRequest(string method, JToken? parameters = null)
    {
        requestId++;
        var request = BuildWebsocketRequestDict(method, parameters);
        var response = await SendRequestAsync(request);
        var handleId = response.SelectToken("qReturn.qHandle").Val<int>();
        // Only responses that carry qReturn.qHandle push a handle; other calls leave the current
        // target unchanged.
        if (handleId is not null)
            handle.Add((int)handleId);
        return response;
    }

    public async Task CloseAsync()
    {
        // Closing a socket that is not Open does nothing.
        if (_client.State == WebSocketState.Open)
        {
            await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
        }
    }

}
