/*
 * Implements a client for the obs-websocket protocol: ConnectAsync opens the socket, completes the
 * Hello, Identify and Identified exchange, and then starts ReceiveLoopAsync as the only reader of
 * the socket. RequestAsync sends op 6 requests and parks a TaskCompletionSource in _pending under
 * a numeric requestId. The loop completes that entry when the matching op 7 response arrives, and
 * it raises ObsEvent for op 5 messages. SendJsonAsync serialises every write through _sendGate.
 * Disconnect cancels the loop's token, disposes the socket and cancels every pending request.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WpfDash;

/// <summary>
/// Minimal, dependency-free client for the obs-websocket v5 protocol (RPC version 1) that ships
/// with OBS Studio 28+. Uses System.Text.Json only.
///
/// One ClientWebSocket, one background receive loop, and a requestId→TaskCompletionSource map so concurrent
/// RequestAsync callers can each await their own response while a single reader owns all receives.
/// Disconnected/Connected/ObsEvent are raised on the receive or caller thread; subscribers marshal to the
/// UI thread themselves.
/// </summary>
public sealed class ObsWebSocketClient : IDisposable
{
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private int _requestCounter;
    /// <summary>
    /// Entries are added by RequestAsync, completed by the receive loop, removed in RequestAsync's
    /// finally block, and cancelled in bulk by Disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1); // ClientWebSocket.SendAsync is not safe for concurrent callers

    public bool IsConnected { get; private set; }

    public event Action? Connected;
    public event Action<string>? Disconnected;                 // reason
    public event Action<string, JsonElement>? ObsEvent;         // eventType, eventData

    /// <summary>Connects and completes the Hello/Identify handshake. Returns true on a Hello → Identify → Identified round trip.</summary>
    public async Task<bool> ConnectAsync(string host, int port, string password, int timeoutMs = 5000)
    {
        // Drops any earlier socket without raising Disconnected, so subscribers do not see a
        // reconnect as a lost connection.
        Disconnect("reconnecting", notify: false);
        var ws = new ClientWebSocket();
        var cts = new CancellationTokenSource();
        _ws = ws; _cts = cts;
        try
        {
            // The timeout covers the whole handshake, and cancelling cts also aborts it. The
            // receive loop later gets cts.Token, so the timer no longer applies once connected.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            connectCts.CancelAfter(timeoutMs);
            await ws.ConnectAsync(new Uri($"ws://{host}:{port}"), connectCts.Token);

            var hello = await ReceiveJsonAsync(ws, connectCts.Token);
            if (hello == null || hello.Value.GetProperty("op").GetInt32() != 0 /*Hello*/)
                throw new Exception("OBS did not answer with a Hello message.");
            var d = hello.Value.GetProperty("d");

            object identifyData;
            if (d.TryGetProperty("authentication", out var auth))
            {
                if (string.IsNullOrEmpty(password))
                    throw new Exception("OBS requires a password — set it in Connection Settings (right-click this panel's title bar).");
                var challenge = auth.GetProperty("challenge").GetString() ?? "";
                var salt = auth.GetProperty("salt").GetString() ?? "";
                // Two hashing rounds: the password plus salt is hashed and base64-encoded, then
                // that text plus the challenge is hashed and encoded to form the authentication
                // string.
                var secretHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
                var authString = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secretHash + challenge)));
                identifyData = new { rpcVersion = 1, authentication = authString, eventSubscriptions = 66559 };
            }
            else
            {
                identifyData = new { rpcVersion = 1, eventSubscriptions = 66559 };
            }

            var identify = new { op = 1, d = identifyData };
            await SendJsonAsync(ws, identify, connectCts.Token);

            var identified = await ReceiveJsonAsync(ws, connectCts.Token);
            if (identified == null || identified.Value.GetProperty("op").GetInt32() != 2 /*Identified*/)
                throw new Exception("OBS rejected the connection — wrong password?");

            IsConnected = true;
            // The loop starts only after Identified, so it never competes with the handshake's own
            // receives. It runs fire-and-forget on the thread pool.
            _ = Task.Run(() => ReceiveLoopAsync(ws, cts.Token));
            Connected?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            IsConnected = false;
            try { ws.Dispose(); } catch { }
            // Clears _ws only if it still points at this attempt's socket.
            if (ReferenceEquals(_ws, ws)) _ws = null;
            Disconnected?.Invoke(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends a request and waits for its RequestResponse. Returns null on timeout, throws nothing for a
    /// non-success OBS-side requestStatus (callers check the returned element's "requestStatus").
    /// </summary>
    public async Task<JsonElement?> RequestAsync(string requestType, object? requestData = null, int timeoutMs = 5000)
    {
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return null;
        // Ids run "1", "2", … and are unique per client instance. The entry is registered before
        // sending, so a fast response always finds it.
        var requestId = Interlocked.Increment(ref _requestCounter).ToString();
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = tcs;
        var payload = requestData == null
            ? (object)new { requestType, requestId }
            : new { requestType, requestId, requestData };
        try
        {
            await SendJsonAsync(ws, new { op = 6, d = payload }, _cts?.Token ?? CancellationToken.None);
            // If the delay wins, the result is null. The finally block removes the entry, so a
            // late response finds nothing in the loop and is dropped. If Disconnect cancelled the
            // task, reading Result throws and the catch returns null.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            return winner == tcs.Task ? tcs.Task.Result : null;
        }
        catch { return null; }
        finally { _pending.TryRemove(requestId, out _); }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
    {
        var reason = "connection closed";
        try
        {
            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                var msg = await ReceiveJsonAsync(ws, token);
                // A null message means the peer sent a Close frame.
                if (msg == null) break;
                var op = msg.Value.GetProperty("op").GetInt32();
                var d = msg.Value.GetProperty("d");
                if (op == 5) // Event
                {
                    var eventType = d.GetProperty("eventType").GetString() ?? "";
                    d.TryGetProperty("eventData", out var eventData);
                    ObsEvent?.Invoke(eventType, eventData);
                }
                else if (op == 7) // RequestResponse
                {
                    var requestId = d.GetProperty("requestId").GetString() ?? "";
                    if (_pending.TryGetValue(requestId, out var tcs)) tcs.TrySetResult(d);
                }
            }
        }
        catch (Exception ex) { reason = ex.Message; }

        // Disconnect has already set IsConnected to false, so a local disconnect does not raise
        // Disconnected a second time from here.
        if (IsConnected)
        {
            IsConnected = false;
            Disconnected?.Invoke(reason);
        }
    }

    /// <summary>Reads one complete (possibly multi-frame) UTF-8 JSON text message. Null if the peer closed.</summary>
    private static async Task<JsonElement?> ReceiveJsonAsync(ClientWebSocket ws, CancellationToken token)
    {
        // Frames are appended until EndOfMessage, so messages larger than this buffer arrive
        // whole.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()));
        // The element is cloned because the JsonDocument behind it is disposed when the method
        // returns.
        return doc.RootElement.Clone();
    }

    private async Task SendJsonAsync(ClientWebSocket ws, object payload, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // Serialisation happens before the gate is taken, so the lock is held only for the send.
        await _sendGate.WaitAsync(token);
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token); }
        finally { _sendGate.Release(); }
    }

    public void Disconnect(string reason = "disconnected", bool notify = true)
    {
        var wasConnected = IsConnected;
        IsConnected = false;
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        _ws = null; _cts = null;
        // Cancelling these tasks makes every waiting RequestAsync return null.
        foreach (var kv in _pending) kv.Value.TrySetCanceled();
        _pending.Clear();
        if (notify && wasConnected) Disconnected?.Invoke(reason);
    }

    /// <summary>
    /// Disposal never raises Disconnected.
    /// </summary>
    public void Dispose() => Disconnect("disposed", notify: false);
}
