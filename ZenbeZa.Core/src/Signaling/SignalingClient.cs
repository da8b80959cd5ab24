/*
 * Keeps one WebSocket to the signaling server alive for this device. Start runs RunAsync in the
 * background: it connects, hands the socket to ReceiveLoopAsync and, after any drop, waits with
 * doubling backoff and jitter before trying again. The receive loop answers the server's auth
 * challenge with a DeviceIdentity signature. It switches to Online on auth.ok and to Rejected on
 * terminal errors, which stops reconnection until Activate restarts it. Every JSON object received
 * is also raised through MessageReceived, and SendAsync writes messages one at a time over the
 * current socket.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenbeZa.Core.Identity;

namespace ZenbeZa.Core.Signaling;

/// <summary>
/// Cliente WebSocket de señalización con reconexión exponencial y autenticación por desafío.
/// Un solo escritor serializa los envíos.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SignalingClient : IAsyncDisposable
{
    private readonly Uri _wsUri;
    private readonly DeviceIdentity _identity;
    private DeviceInfo _info;

    // Actualiza el nombre/versión que se anuncia en la próxima autenticación.
    public void UpdateInfo(DeviceInfo info)
    {
        // Only the field is replaced. Aborting the socket makes ReceiveAsync throw, so RunAsync
        // reconnects after its backoff and the next auth.hello carries the new values.
        _info = info;
        // Reconecta para reautenticarse con la nueva información.
        try { _ws?.Abort(); } catch { }
    }
    /// <summary>
    /// Held across each socket write so that SendAsync never has two sends in progress on one
    /// ClientWebSocket.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync, where it stops the runner, its waits and any pending sends.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by RunAsync for the life of each connection and cleared in its finally block, so
    /// SendAsync sees null between connections.
    /// </summary>
    private ClientWebSocket? _ws;
    private Task? _runner;

    public SignalingState State { get; private set; } = SignalingState.Offline;
    public string? RejectReason { get; private set; }

    // Aplica un código de licencia: si el equipo no está rechazado, reconecta para reenviarlo;
    // si lo está, vuelve a intentar la conexión.
    public void Activate(string code)
    {
        // While the client is connected or reconnecting, aborting the socket forces a new
        // challenge, and the next hello carries this License.
        License = code;
        if (State != SignalingState.Rejected)
        {
            try { _ws?.Abort(); } catch { }
            return;
        }
        // In the Rejected state RunAsync has already exited, so a new runner is started from the
        // Offline state.
        RejectReason = null;
        SetState(SignalingState.Offline);
        _runner = Task.Run(() => RunAsync(_cts.Token));
    }
    public event Action<SignalingState>? StateChanged;
    public event Action<JsonObject>? MessageReceived;

    // Licencia a reenviar en cada hello.
    public string? License { get; set; }

    public SignalingClient(Uri server, DeviceIdentity identity, DeviceInfo info)
    {
        // https becomes wss and any other scheme becomes ws. Host and port are kept, the path is
        // forced to /ws and any query is dropped.
        var b = new UriBuilder(server) { Scheme = server.Scheme == "https" ? "wss" : "ws", Path = "/ws", Query = "" };
        _wsUri = b.Uri;
        _identity = identity;
        _info = info;
    }

    /// <summary>
    /// The ??= assignment keeps repeated Start calls from launching a second loop.
    /// </summary>
    public void Start() => _runner ??= Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested && State != SignalingState.Rejected)
        {
            SetState(SignalingState.Connecting);
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                _ws = ws;
                await ws.ConnectAsync(_wsUri, ct);
                // Backoff se reinicia solo cuando se autentica, reforzado con jitter.
                // Presencia=Online solo tras auth.ok.
                await ReceiveLoopAsync(ws, ct, onAuthenticated: () => delay = TimeSpan.FromSeconds(1));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* reintento */ }
            finally { _ws = null; }
            // A rejection seen in the receive loop also ends this outer loop, so no reconnect is
            // attempted.
            if (State == SignalingState.Rejected || ct.IsCancellationRequested) break;

            SetState(SignalingState.Offline);
            // Between failed attempts the waits are 1, 2, 4, 8, 16 and then 30 seconds, each plus
            // 0 to 499 ms of jitter. An auth.ok resets delay to 1 second through the callback.
            var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
            try { await Task.Delay(delay + jitter, ct); } catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct, Action? onAuthenticated)
    {
        // Messages arrive in chunks of up to 16 KB and are assembled in ms. Anything past 256 KB
        // throws, which RunAsync treats as a dropped connection.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        // A rejection ends the loop even when the server keeps the socket open.
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested && State != SignalingState.Rejected)
        {
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                // A close frame ends this connection normally, and RunAsync then goes Offline and
                // reconnects.
                if (r.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, r.Count);
                if (ms.Length > 256 * 1024) throw new InvalidDataException("Mensaje demasiado grande");
            } while (!r.EndOfMessage);

            // Invalid JSON throws and forces a reconnect. Valid JSON that is not an object is
            // skipped without reaching MessageReceived.
            if (JsonNode.Parse(ms.ToArray()) is not JsonObject msg) continue;
            switch ((string?)msg["t"])
            {
                case "auth.challenge":
                    // Without a RemoteId the hello cannot be built. The exception drops the
                    // connection, and RunAsync keeps retrying with backoff until registration sets
                    // an id.
                    var rid = _identity.RemoteId ?? throw new InvalidOperationException("Equipo sin registrar");
                    // SignAuth binds the server's nonce to this device's id.
                    await SendAsync(new
                    {
                        t = "auth.hello",
                        remoteId = rid,
                        signature = _identity.SignAuth((string)msg["nonce"]!, rid),
                        appVersion = _info.AppVersion,
                        osVersion = _info.OsVersion,
                        device = _info.Name,
                        unattended = _info.Unattended,
                        license = License,
                    });
                    break;
                case "auth.ok":
                    onAuthenticated?.Invoke();
                    SetState(SignalingState.Online);
                    break;
                case "auth.error":
                    var code = (string?)msg["code"];
                    // Only these codes stop reconnection. Any other auth.error is passed on and
                    // the connection is left open.
                    if (code is "blocked" or "revoked" or "outdated" || code?.StartsWith("license_") == true)
                    {
                        RejectReason = code;
                        SetState(SignalingState.Rejected);
                    }
                    break;
                case "device.revoked":
                    RejectReason = "revoked";
                    SetState(SignalingState.Rejected);
                    break;
            }
            // Handled auth messages are forwarded too, after the state change they cause.
            MessageReceived?.Invoke(msg);
        }
    }

    public async Task<bool> SendAsync(object message)
    {
        // A local copy keeps this send on one socket even if RunAsync clears _ws meanwhile. False
        // means there is no open connection.
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return false;
        // JsonNode/JsonObject ya es un árbol en memoria: se serializa con ToJsonString().
        // El resto de mensajes (objetos anónimos/records) se serializa por reflexión.
        var bytes = message switch
        {
            JsonNode node => Encoding.UTF8.GetBytes(node.ToJsonString()),
            _ => JsonSerializer.SerializeToUtf8Bytes(message),
        };
        // Serialization is done before waiting, so the lock covers only the socket write.
        await _sendLock.WaitAsync();
        try
        {
            // The client-wide token is used, not one from the caller, so only disposal cancels a
            // send. Any send error returns false.
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token);
            return true;
        }
        catch { return false; }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Subscribers are called only on an actual change, on whatever thread set the state, mostly
    /// the background runner.
    /// </summary>
    private void SetState(SignalingState s) { if (State != s) { State = s; StateChanged?.Invoke(s); } }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes RunAsync exit rather than reconnect once the socket closes.
        _cts.Cancel();
        try { if (_ws is { State: WebSocketState.Open } w) await w.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        // Waiting for the runner means the token source is disposed only after the loop has
        // stopped using it.
        if (_runner is not null) try { await _runner; } catch { }
        _cts.Dispose();
    }
}
