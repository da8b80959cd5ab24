/*
 * Opens one WebSocket relay link through the server for each transfer. OpenAsync creates or reuses
 * a slot keyed by fid. Only the sending side asks the server for a relay through the signal
 * callback, and both sides then wait up to 20s for the ticket that OnTicket puts in the slot. The
 * ticket's token is used to connect to /relay on the server's host. The link then waits up to 30s
 * for a "ready" text before it is returned. Link serializes sends and returns only binary messages
 * to callers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeZa.Core.Files;

// canal de archivos relevado por el servidor (WebSocket). Los tickets del
// servidor llegan por OnTicket.
public sealed class RelayTransport : IBulkTransport
{
    readonly Uri _server;
    readonly string _sid;
    readonly Func<object, Task> _signal;
    /// <summary>
    /// pending tickets keyed by fid; each entry lives only until OpenAsync for that fid finishes.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _tickets = new();

    public RelayTransport(Uri server, string sid, Func<object, Task> signal)
    {
        _server = server;
        _sid = sid;
        _signal = signal;
    }

    /// <summary>
    /// GetOrAdd lets either OnTicket or OpenAsync create the slot first, so a ticket that arrives
    /// before the receiver calls OpenAsync is kept; asynchronous continuations stop OpenAsync from
    /// resuming inside OnTicket's caller.
    /// </summary>
    TaskCompletionSource<JsonObject> Slot(string fid) =>
        _tickets.GetOrAdd(fid, _ => new TaskCompletionSource<JsonObject>(
            TaskCreationOptions.RunContinuationsAsynchronously));

    public void OnTicket(JsonObject m)
    {
        // tickets for another sid, or without a string fid, are dropped.
        if ((string?)m["sid"] != _sid ||
            m["fid"] is not JsonValue fv ||
            !fv.TryGetValue<string>(out var fid)) return;
        // TrySetResult keeps the first ticket per slot and ignores duplicates.
        Slot(fid).TrySetResult(m);
    }

    public async Task<IBulkLink> OpenAsync(string fid, bool sending, CancellationToken ct)
    {
        // the slot is taken before signalling so a fast ticket still finds it.
        var slot = Slot(fid);
        try
        {
            // el emisor pide el cupo; el receptor solo espera su ticket
            if (sending)
                await _signal(new { t = "relay.open", sid = _sid, fid });
            // a 20s timeout becomes the IOException below; cancellation through ct propagates
            // unchanged.
            var ticket = await slot.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
            var token = (string?)ticket["token"];
            if (string.IsNullOrEmpty(token))
                throw new IOException("El servidor no pudo abrir el relevo de archivos");
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            var scheme = _server.Scheme == "https" ? "wss" : "ws";
            try
            {
                await ws.ConnectAsync(new Uri(
                    $"{scheme}://{_server.Authority}/relay?t={Uri.EscapeDataString(token)}"), ct);
                var link = new Link(ws);
                await link.WaitReadyAsync(ct); // el emparejamiento tiene su propio plazo
                return link;
            }
            catch
            {
                // no Link owns the socket yet if connect or the ready wait fails, so it is
                // disposed here.
                ws.Dispose();
                throw;
            }
        }
        catch (TimeoutException)
        {
            throw new IOException("Sin respuesta del servidor para el relevo de archivos");
        }
        finally
        {
            // runs on success and failure alike, so a later ticket for this fid starts a fresh
            // slot.
            _tickets.TryRemove(fid, out _);
        }
    }

    sealed class Link : IBulkLink
    {
        ClientWebSocket _ws;
        /// <summary>
        /// serializes concurrent SendAsync callers so only one send is pending on the socket at a
        /// time.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// reused for every read; it grows in ReadMessageAsync and never shrinks.
        /// </summary>
        byte[] _buf = new byte[96 * 1024];

        public Link(ClientWebSocket ws) => _ws = ws;

        // espera el aviso "ready" del servidor, con un plazo de 30s
        public async Task WaitReadyAsync(CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            // a 30s expiry surfaces as cancellation, not as the IOException below.
            var (type, payload) = await ReadMessageAsync(cts.Token);
            if (type != WebSocketMessageType.Text ||
                !Encoding.UTF8.GetString(payload).Contains("\"ready\""))
                throw new IOException("El otro equipo no se conectó al relevo");
        }

        public async Task SendAsync(byte[] frame, CancellationToken ct)
        {
            await _sendLock.WaitAsync(ct);
            try
            {
                await _ws.SendAsync(frame, WebSocketMessageType.Binary, true, ct);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async ValueTask<byte[]?> ReceiveAsync(CancellationToken ct)
        {
            while (true)
            {
                // any state other than Open is reported as a closed channel (null).
                if (_ws.State != WebSocketState.Open) return null;
                var (type, payload) = await ReadMessageAsync(ct);
                if (type == WebSocketMessageType.Close) return null;
                if (type == WebSocketMessageType.Binary) return payload;
                // los mensajes de texto se ignoran
            }
        }

        // lee un mensaje completo, agrandando el búfer si hace falta
        async Task<(WebSocketMessageType Type, byte[] Data)> ReadMessageAsync(
            CancellationToken ct)
        {
            int len = 0;
            ValueWebSocketReceiveResult res;
            while (true)
            {
                // doubles only when full; a 200 KiB message fills 96, grows to 192, fills, then
                // grows to 384 KiB.
                if (len == _buf.Length) Array.Resize(ref _buf, _buf.Length * 2);
                res = await _ws.ReceiveAsync(_buf.AsMemory(len), ct);
                if (res.MessageType == WebSocketMessageType.Close)
                    return (res.MessageType, Array.Empty<byte>());
                len += res.Count;
                if (res.EndOfMessage) break;
            }
            // copied so callers keep their bytes after the shared buffer is overwritten.
            return (res.MessageType, _buf.AsSpan(0, len).ToArray());
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    // the close handshake is limited to 2s; any failure is swallowed so the socket
                    // is still disposed.
                    using var cts = new CancellationTokenSource(2000);
                    await _ws.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, "fin",
                        cts.Token);
                }
            }
            catch { }
            _ws.Dispose();
        }
    }
}
