using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ZenbeZa.Core.Signaling;

namespace ZenbeZa.Agent;

/// <summary>Visor embebido: puente entre el navegador local y la señalización.
/// El navegador nunca toca WebRTC: aquí solo se reenvía la señalización; el reto de
/// autenticación no llega al navegador, la clave privada no sale de este proceso.</summary>
public sealed class ViewerBridge
{
    private readonly SignalingClient _signaling;
    private readonly string _myId;
    private readonly Uri _server;
    private readonly Func<string, bool> _hostOwns;
    private readonly Favorites _favorites = new(Path.Combine(AgentPaths.DataDir, "favoritos.json"));
    private readonly HashSet<string> _viewerSids = new();
    private WebSocket? _page;
    private WebApplication? _web;
    private readonly SemaphoreSlim _pageLock = new(1, 1);

    /// <summary>¿Es una sesión que ha abierto este visor embebido?</summary>
    public bool IsViewerSid(string sid) { lock (_viewerSids) return _viewerSids.Contains(sid); }

    /// <summary>Tipos que el navegador puede enviar tal cual a la señalización.</summary>
    private static readonly HashSet<string> FromPage = new() { "connect.request", "session.end", "rtc.offer", "rtc.answer", "rtc.ice", "rtc.restart", "history.get", "relay.open" };

    public int Port { get; private set; }
    public string Origin => $"http://127.0.0.1:{Port}";

    /// <summary>Extras que se mezclan en GET /api/mode (p. ej. hay carpeta de incidencia configurada).</summary>
    public Dictionary<string, object> ModeExtras { get; } = new();

    /// <summary>Mensajes de app.* (chat, fichero) solicitados por el visor: el Host sabe de la
    /// sesión y los enruta; devuelve lo que hay que reflejar en la UI embebida.</summary>
    public Func<JsonObject, Task<JsonObject?>>? AppMessage { get; set; }

    public ViewerBridge(SignalingClient signaling, string myId, Uri server, Func<string, bool>? hostOwns = null)
    {
        _signaling = signaling;
        _myId = myId;
        _server = server;
        _hostOwns = hostOwns ?? (_ => false);
        signaling.MessageReceived += OnSignal;
        signaling.StateChanged += s => ToPage(State(s));
    }

    public async Task StartAsync(int port, string contentRoot)
    {
        // Port 0 or below means an ephemeral loopback port is chosen at startup.
        Port = port > 0 ? port : FreePort();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = contentRoot, WebRootPath = Path.Combine(contentRoot, "wwwroot") });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(Origin);
        var app = _web = builder.Build();
        app.UseWebSockets();
        // El panel del visor se sirve desde wwwroot con su página por defecto.
        app.UseDefaultFiles();
        // El panel se actualiza sin reiniciar el agente: sin caché no hay necesidad de forzar F5.
        app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache, no-store" });
        app.MapGet("/api/mode", () =>
        {
            var modo = new Dictionary<string, object>
            {
                ["mode"] = "id",                 // el cliente de toda la vida
                ["myId"] = _myId,
                ["relay"] = _server.GetLeftPart(UriPartial.Authority),
            };
            // Extras are applied last, so a key such as "mode" or "myId" in ModeExtras overrides
            // the built-in value.
            foreach (var e in ModeExtras) modo[e.Key] = e.Value;
            return Results.Json(modo);
        });
        app.Map("/bridge", HandleBridge);
        await app.StartAsync();
    }

    public Task StopAsync() => _web?.StopAsync() ?? Task.CompletedTask;

    private async Task HandleBridge(HttpContext ctx)
    {
        // Navegador LOCAL al agente: solo el propio panel del visor.
        if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Headers.Origin.ToString() != Origin)
        {
            ctx.Response.StatusCode = 403;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // A single page is served at a time: a newer tab closes the older socket and takes over
        // _page.
        var old = _page;
        if (old is { State: WebSocketState.Open })
            await old.CloseAsync(WebSocketCloseStatus.PolicyViolation, "otra pestaña", default);
        _page = ws;
        // The first message gives the page the current connection state without waiting for a
        // StateChanged event.
        await ToPage(State(_signaling.State));
        var buf = new byte[256 * 1024];
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ctx.RequestAborted); }
            catch { return; }
            // Fragmented messages are not reassembled: any message over the 256 KiB buffer ends
            // the loop and the connection.
            if (r.MessageType == WebSocketMessageType.Close || !r.EndOfMessage) break;
            if (JsonNode.Parse(buf.AsSpan(0, r.Count)) is not JsonObject m) continue;
            var t = (string?)m["t"] ?? "";
            // Only whitelisted types pass to signaling; everything else is handled locally or
            // ignored, so the page cannot send arbitrary signaling messages.
            if (FromPage.Contains(t)) await _signaling.SendAsync(m);
            else if (t.StartsWith("fav."))
            {
                if (t == "fav.save") _favorites.Save((string?)m["id"] ?? "", (string?)m["name"] ?? "");
                else if (t == "fav.delete") _favorites.Delete((string?)m["id"] ?? "");
                // The full list is sent back after every fav.* message, including unknown ones, so
                // the page always redraws from what is stored.
                await ToPage(new JsonObject { ["t"] = "favorites", ["items"] = _favorites.ToJson() });
            }
            else if (t.StartsWith("app.") && AppMessage is { } handler && await handler(m) is { } reflejo)
                await ToPage(reflejo); // chat/fichero enrutados por el Host: UI embebida
        }
    }

    private void OnSignal(JsonObject m)
    {
        var tipo = (string?)m["t"];
        var sid = (string?)m["sid"];
        // auth.challenge y connect.incoming pertenecen al Host, igual que las sesiones que el Host reclama.
        if (tipo is "auth.challenge" or "connect.incoming" || _hostOwns(sid!)) return;
        // Only the controller's session.ready belongs to this viewer; any other role is the
        // host-side beacon and is not forwarded.
        if (tipo == "session.ready" && (string?)m["role"] != "controller") return; // baliza del host cliente
        if (tipo == "session.resume" && (string?)m["role"] == "host") return;
        // Sids are recorded only for sessions that got past the filters above, so IsViewerSid is
        // true only between a ready/resume and the matching session.ended.
        if (sid is not null) lock (_viewerSids)
        {
            if (tipo is "session.ready" or "session.resume") _viewerSids.Add(sid);
            else if (tipo == "session.ended") _viewerSids.Remove(sid);
        }
        // The send is not awaited, so a slow or closed tab never blocks the signaling callback;
        // send errors are swallowed inside ToPage.
        ToPage(m);
    }

    public Task SendToPage(JsonObject m) => ToPage(m);

    private JsonObject State(SignalingState s) => new()
    {
        ["t"] = "bridge.state", ["state"] = s.ToString().ToLowerInvariant(),
        ["myId"] = _myId, ["reason"] = _signaling.RejectReason,
    };

    private async Task ToPage(JsonObject m)
    {
        var ws = _page;
        // Sends are dropped silently when no page is open. The lock serialises sends because a
        // WebSocket allows only one outstanding SendAsync at a time.
        if (ws is not { State: WebSocketState.Open }) return;
        await _pageLock.WaitAsync();
        try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m.ToJsonString())), WebSocketMessageType.Text, true, default); }
        catch { /* la pestaña se cerró justo ahora */ }
        finally { _pageLock.Release(); }
    }

    /// <summary>
    /// The port is released before Kestrel binds, so another process could take it in between; the
    /// bind in StartAsync would then fail.
    /// </summary>
    private static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}

public static class AgentPaths
{
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeZa");
    public static string UnattendedConfig => Path.Combine(DataDir, "desatendido.bin");
}

/// <summary>Favoritos: lista de IDs con alias, en un json del agente.</summary>
public sealed class Favorites
{
    private readonly string _path;
    private readonly object _lock = new();

    public Favorites(string path) => _path = path;

    private List<(string Id, string Name)> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            // Unreadable JSON, a non-array root or entries with invalid ids load as an empty list
            // or are skipped, so one bad entry cannot break the file.
            return (JsonNode.Parse(File.ReadAllText(_path)) as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(o => ((string?)o["id"] ?? "", (string?)o["name"] ?? ""))
                .Where(x => ZenbeZa.Core.RemoteId.IsValid(x.Item1))
                .ToList();
        }
        catch { return new(); }
    }

    private void Write(List<(string Id, string Name)> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, new JsonArray(list.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name }).ToArray()).ToJsonString());
    }

    public void Save(string id, string name)
    {
        id = ZenbeZa.Core.RemoteId.Normalize(id);
        if (!ZenbeZa.Core.RemoteId.IsValid(id)) return;
        name = name.Trim();
        // Names are trimmed and then cut to 60 chars; ids are normalised first, so differently
        // formatted forms of the same id count as one entry.
        if (name.Length > 60) name = name[..60];
        lock (_lock)
        {
            var list = Load();
            // Saving an existing id moves it to the front with its new name, making the list
            // most-recent-first. Only the first 100 are kept, e.g. a 101st save drops the oldest.
            list.RemoveAll(x => x.Id == id);
            list.Insert(0, (id, name));
            Write(list.Take(100).ToList());
        }
    }

    public void Delete(string id)
    {
        lock (_lock)
        {
            var list = Load();
            // Delete compares against the normalised id, so it matches how Save stored it. Nothing
            // is validated, so an unknown id just rewrites the file unchanged.
            list.RemoveAll(x => x.Id == ZenbeZa.Core.RemoteId.Normalize(id));
            Write(list);
        }
    }

    public JsonArray ToJson()
    {
        lock (_lock) return new JsonArray(Load().Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name }).ToArray());
    }
}

public sealed record IncomingRequest(string Sid, string FromId, string FromName, string Ip, bool Unattended);

/// <summary>Lo que el anfitrión expone al mundo exterior (tray, ventana o CLI embebido).</summary>
public interface IHostUi
{
    void Log(string text);
    Task<bool> AskAcceptAsync(IncomingRequest request, TimeSpan timeout);
    void UnattendedEntering(IncomingRequest request);
    void UnattendedRejected(IncomingRequest request, string reason);
    void SessionStarted(string peerName, string peerId, bool unattended);
    void SessionAuthorized();
    void AuthFailed(int left, DateTimeOffset? lockedUntil);
    /// <summary>La sesión cayó y el anfitrión está reconectándola sola (o lo ha conseguido con true):
    /// el soporte avisa en su pestaña y el técnico ve «Reconectando…» en vez de una caída muda.</summary>
    void Reconnecting(bool reconnecting);
    void SessionEnded(string message);
    /// <summary>El técnico retiró la solicitud antes de contestar: se apaga solo lo del aviso.</summary>
    void RequestCancelled(string reason);
    void ChatReceived(string text);
    Task<bool> AskFileAsync(string name, long size);
    void FileProgress(ZenbeZa.Core.Files.TransferProgress progress);
}
