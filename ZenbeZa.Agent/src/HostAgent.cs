/*
 * Turns signaling messages and local UI actions into one queue of JsonObject events, and drives
 * the host side of a remote session from that queue. The signaling handler and the public UI
 * methods only post events, and RunAsync handles them one at a time, so the session fields change
 * only inside that loop. Prompts, peer-connection callbacks and the 60-second reconnect timer run
 * elsewhere and report back by posting events such as "ui.accept", "local.auth", "local.closed"
 * and "reconnect.timeout". A request moves from _incomingSid to _sid when accepted, then
 * "session.ready" and "rtc.offer" build the HostSession, and EndAsync or CloseLocal tears it down.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Security;
using ZenbeZa.Core.Signaling;
using ZenbeZa.Engine.Encoding;
using ZenbeZa.Engine.Streaming;
using SIPSorcery.Net;
using System.Threading.Channels;

namespace ZenbeZa.Agent;
/// <summary>
/// The host agent: answers each connection request by policy or by asking the user, and runs
/// the peer connection for the active session. All mutable state lives on a single event loop.
/// </summary>
public sealed class HostAgent
{
    private readonly SignalingClient _signaling;
    private readonly Uri _server;
    private readonly IHostUi _ui;
    private readonly Func<string, bool> _isViewerSid;   // sids owned by our own viewer windows;
                                          // their resume requests are not refused here
    private volatile UnattendedConfig _unattended;
    private readonly UnattendedGuard _guard = new();
    /// <summary>
    /// Unbounded, so TryWrite succeeds until the writer is completed by Stop; after that, posted
    /// events are dropped.
    /// </summary>
    private readonly Channel<JsonObject> _events = Channel.CreateUnbounded<JsonObject>();
    private volatile string? _incomingSid;          // request awaiting the user's answer
    private volatile string? _sid;                  // session being set up / in session
    private bool _sessionUnattended;
    /// <summary>
    /// Remote ICE candidates that arrive before the HostSession exists; they are replayed once the
    /// answer has been sent.
    /// </summary>
    private readonly List<JsonObject> _earlyIce = [];
    private JsonArray? _ice;
    private HostSession? _session;
    private RelayTransport? _relay;                 // relayed file transfers
    private string _peerId = "", _peerName = "";
    /// <summary>
    /// Non-null only while a dropped session waits for the viewer's resume; cancelling it keeps the
    /// timeout event from being posted.
    /// </summary>
    private CancellationTokenSource? _reconnectWait;

    public HostAgent(SignalingClient signaling, Uri server, UnattendedConfig unattended,
        IHostUi ui, Func<string, bool>? isViewerSid = null)
    {
        _signaling = signaling;
        _server = server;
        _unattended = unattended;
        _ui = ui;
        // The default treats no sid as a viewer's, so every unknown host resume is refused.
        _isViewerSid = isViewerSid ?? (_ => false);
        // Every signaling message is queued unfiltered; HandleAsync ignores types it does not
        // know.
        signaling.MessageReceived += m => _events.Writer.TryWrite(m);
    }

    /// <summary>The active unattended policy; settings changes are picked up for the next request.</summary>
    public UnattendedConfig Unattended { get => _unattended; set => _unattended = value; }

    /// <summary>Whether a session is currently being set up or running.</summary>
    public bool InSession => _sid != null;

    /// <summary>
    /// True when the sid is this host's pending request or its active session.
    /// </summary>
    public bool OwnsSid(string? sid) => sid != null && (sid == _sid || sid == _incomingSid);

    /// <summary>Ends the user's side of the active session (called from the local UI).</summary>
    public void EndSession() =>
        _events.Writer.TryWrite(new JsonObject { ["t"] = "ui.end" });
    public void SendChat(string text) => _events.Writer.TryWrite(new JsonObject { ["t"] = "ui.chat", ["text"] = text });
    public void SendFile(string path) => _events.Writer.TryWrite(new JsonObject { ["t"] = "ui.file", ["path"] = path });

    /// <summary>
    /// Completing the writer lets ReadAllAsync finish after the queued events drain, and RunAsync
    /// then ends any session with reason "user".
    /// </summary>
    public void Stop() => _events.Writer.TryComplete();

    /// <summary>Loads the encoder natives; ffmpeg ships beside the executable.</summary>
    public static void InitializeMedia(string baseDir) =>
        H264Encoder.Initialize(Path.Combine(baseDir, "ffmpeg"));

    /// <summary>Runs the event loop until the host shuts down, then ends any open session.</summary>
    public async Task RunAsync()
    {
        await foreach (var m in _events.Reader.ReadAllAsync())
        {
            // A failing event is only logged, so one bad message does not stop the loop.
            try { await HandleAsync(m); } catch (Exception ex) { _ui.Log("Error: " + ex.Message); }
        }
        await EndAsync("user");
    }

    private async Task HandleAsync(JsonObject m)
    {
        var sid = (string?)m["sid"];
        switch ((string?)m["t"])
        {
            case "connect.incoming":
            {
                var from = (string)m["from"]!;
                // The same peer is back while its lost session is still held for resume:
                // end the old session before handling the new request.
                if (_session == null && _reconnectWait != null && _sid != null && _peerId == from)
                {
                    // Reaching here means the lost session is still in its 60-second wait. Its sid
                    // is ended on the server and cleared so the new request is not refused as
                    // busy.
                    _reconnectWait?.Cancel(); _reconnectWait = null;
                    await _signaling.SendAsync(new { t = "session.end", sid = _sid, reason = "user" });
                    _sid = null; _ui.Reconnecting(false);
                }
                // Only one pending request or session is allowed at a time; any further request
                // gets "busy".
                if (_sid != null || _incomingSid != null)
                {
                    await _signaling.SendAsync(new { t = "connect.reject", sid, reason = "busy" });
                    break;
                }
                var req = new IncomingRequest(sid!, from, (string?)m["fromName"] ?? "", (string?)m["ip"] ?? "", (string?)m["mode"] == "unattended");
                // The peer's id and name are recorded even if the request is rejected below; the
                // id is what the lockout guard counts against.
                _peerId = req.FromId; _peerName = req.FromName;
                if (req.Unattended)
                {
                    var cfg = _unattended;
                    // Checks run in order: disabled, then peer not allowed, then locked out. The
                    // first failing check gives the reason shown locally, while the peer only sees
                    // "policy".
                    string? why = !cfg.Enabled ? "acceso desatendido desactivado"
                        : !cfg.Allows(req.FromId) ? "técnico no autorizado"
                        : _guard.LockedUntil(req.FromId) is { } until ? $"bloqueado hasta las {until.ToLocalTime():HH:mm} por contraseñas fallidas"
                        : null;
                    if (why != null)
                    {
                        await _signaling.SendAsync(new { t = "connect.reject", sid, reason = "policy" });
                        _ui.UnattendedRejected(req, why);
                    }
                    else
                    {
                        // Unattended requests go straight to _sid without a prompt.
                        _sessionUnattended = true;
                        _sid = sid;
                        await _signaling.SendAsync(new { t = "connect.accept", sid });
                        _ui.UnattendedEntering(req);
                    }
                }
                else
                {
                    _incomingSid = sid;
                    _sessionUnattended = false;
                    // The prompt runs off the loop so other events keep flowing; an exception from
                    // the UI counts as a refusal.
                    _ = Task.Run(async () =>
                    {
                        bool ok = false;
                        try { ok = await _ui.AskAcceptAsync(req, TimeSpan.FromSeconds(60)); } catch { }
                        _events.Writer.TryWrite(new JsonObject { ["t"] = "ui.accept", ["sid"] = req.Sid, ["ok"] = ok });
                    });
                }
                break;
            }
            case "ui.accept":
                // An answer for a request that is no longer pending is dropped, for example after
                // "session.ended" cancelled it.
                if (sid != null && sid == _incomingSid)
                {
                    _incomingSid = null;
                    var ok = (bool)m["ok"]!;
                    if (ok) _sid = sid;
                    await _signaling.SendAsync(ok ? new { t = "connect.accept", sid } : (object)new { t = "connect.reject", sid, reason = "user" });
                }
                break;
            case "session.ready":
                if ((string?)m["role"] != "host") break;
                _sid = sid;
                _ice = m["ice"] as JsonArray;
                // Drops candidates left over from an earlier setup.
                _earlyIce.Clear();
                _peerName = m["peer"]?["name"]?.GetValue<string?>() ?? _peerName;
                _ui.SessionStarted(_peerName, _peerId, _sessionUnattended);
                break;
            case "session.resume":
                // A resume for our own session only refreshes the ICE servers; the new connection
                // then arrives as "rtc.offer".
                if (sid == _sid) { _ice = m["ice"] as JsonArray; break; }
                // A host resume for a sid we don't hold: refuse it unless one of our own
                // viewer windows owns that sid.
                if ((string?)m["role"] == "host" && !_isViewerSid(sid ?? ""))
                    await _signaling.SendAsync(new { t = "session.end", sid, reason = "error" });
                break;
            case "session.peer":
                if (sid == _sid) _ui.Reconnecting(!((bool?)m["online"] ?? false));
                break;
            case "rtc.offer" when sid == _sid:
                // A new offer replaces any existing connection and stops the reconnect timeout.
                _reconnectWait?.Cancel(); _reconnectWait = null;
                // The old session is detached before Dispose, so its Closed event no longer
                // matches _session and is ignored.
                if (_session != null) { var old = _session; _session = null; old.Dispose(); }
                _relay = new RelayTransport(_server, _sid, msg => _signaling.SendAsync(msg));
                var (session, answer) = await HostSession.AcceptOfferAsync(
                    (string)m["sdp"]!, HostSession.ToSipIceServers(_ice),
                    c => _signaling.SendAsync(new { t = "rtc.ice", sid = _sid, candidate = c.candidate, sdpMid = c.sdpMid, sdpMLineIndex = c.sdpMLineIndex }),
                    _relay,
                    null,
                    _sessionUnattended ? _unattended : null);
                _session = session;
                session.ChatReceived += text => _ui.ChatReceived(text);
                // The auth outcome is posted as an event so the guard and signaling are updated on
                // the loop.
                session.AuthResult += (ok, left) =>
                    _events.Writer.TryWrite(new JsonObject { ["t"] = "local.auth", ["sid"] = _sid, ["ok"] = ok, ["left"] = left });
                // The file prompt runs in its own task so the callback returns at once; an
                // exception rejects the file.
                session.Files.Offered += f => _ = Task.Run(async () =>
                    {
                        bool ok = false;
                        try { ok = await _ui.AskFileAsync(f.Name, f.Size); } catch { }
                        if (ok) f.Accept(); else f.Reject();
                    });
                session.Files.Progress += p => _ui.FileProgress(p);
                session.Log += msg => { _ui.Log(msg);
                    // Once connected, clear the reconnecting state; an attended session was
                    // approved by the user, so it is reported as authorized.
                    if (msg.EndsWith("connected"))
                    {
                        _ui.Reconnecting(false);
                        if (!_sessionUnattended) _ = _signaling.SendAsync(new { t = "session.auth", sid = _sid, ok = true });
                    } };
                session.Closed += () =>
                    // The peer connection died; the loop ignores it if this session was already replaced.
                    _events.Writer.TryWrite(new JsonObject { ["t"] = "local.closed", ["sid"] = _sid, ["obj"] = session.GetHashCode() });
                await _signaling.SendAsync(new { t = "rtc.answer", sid = _sid, sdp = answer });
                // Candidates are applied only after the answer is sent, in arrival order.
                foreach (var c in _earlyIce) AddIce(c);
                _earlyIce.Clear();
                break;
            case "relay.ticket" when sid == _sid:
                _relay?.OnTicket(m);
                break;
            case "rtc.ice" when sid == _sid:
                // Candidates that come before the offer is accepted are queued in _earlyIce.
                if (_session == null) _earlyIce.Add(m); else AddIce(m);
                break;
            case "local.closed" when sid == _sid && _session != null &&
                (int?)m["obj"] == _session.GetHashCode():
                // The peer connection dropped: hold the session for the viewer's resume and
                // end it if none arrives within 60 seconds.
                _session = null;
                _ui.Reconnecting(true);
                _reconnectWait?.Cancel();
                // Each drop gets a fresh token. The sid is captured so a timeout is ignored if a
                // different session is current by then.
                var waitCts = _reconnectWait = new CancellationTokenSource();
                var lostSid = _sid;
                _ = Task.Delay(TimeSpan.FromSeconds(60), waitCts.Token).ContinueWith(
                    t => { if (!t.IsCanceled) _events.Writer.TryWrite(new JsonObject { ["t"] = "reconnect.timeout", ["sid"] = lostSid }); });
                break;
            case "ui.chat":
                // With no connected session the message is dropped.
                _session?.SendChat((string?)m["text"] ?? "");
                break;
            case "ui.file":
                // The session and path are captured, so the transfer continues off the loop;
                // failures are only logged.
                if (_session is { } s) { var path = (string?)m["path"]; _ = Task.Run(async () =>
                {
                    try { await s.Files.SendAsync(path!); }
                    catch (Exception ex) { _ui.Log(ex.Message); }
                }); }
                break;
            case "local.auth" when sid == _sid:
                var okAuth = (bool)m["ok"]!;
                await _signaling.SendAsync(new { t = "session.auth", sid, ok = okAuth });
                // The guard tracks failures per peer id; a success is reported to it, and Fail
                // returns a lockout time or null.
                if (okAuth) { _guard.Success(_peerId); _ui.SessionAuthorized(); }
                else
                {
                    var locked = _guard.Fail(_peerId);
                    var left = (int)m["left"]!;
                    _ui.AuthFailed(left, locked);
                    // The session ends when no attempts are left or the peer became locked out.
                    if (left == 0 || locked != null) await EndAsync("error");
                }
                break;
            // Ignored if the connection came back (_session set) or the sid changed.
            case "reconnect.timeout" when sid == _sid && _session == null:
                await EndAsync("timeout");
                break;
            case "ui.end":
                await EndAsync("user");
                break;
            case "session.ended":
                // The server ended either the still-pending request or the active session.
                if (sid != null && sid == _incomingSid)
                {
                    _incomingSid = null;
                    _ui.RequestCancelled((string?)m["reason"] ?? "");
                }
                else if (sid != null && sid == _sid)
                {
                    var by = (string?)m["by"];
                    // CloseLocal rather than EndAsync: the server already ended the session, so no
                    // "session.end" is sent back.
                    CloseLocal(by == "controller" ? "El técnico terminó la sesión." :
                               by == "admin" ? "Un administrador cerró la sesión." : "La sesión terminó.");
                }
                break;
        }
    }

    private void AddIce(JsonObject c)
    {
        // Candidates for a session that is already gone are dropped.
        if (_session is not { } s) return;
        s.AddRemoteCandidate(
            (string?)c["candidate"] ?? "", (string?)c["sdpMid"],
            (c["sdpMLineIndex"] is JsonValue v && v.TryGetValue<int>(out var index)) ? (ushort)index : null);
    }

    private async Task EndAsync(string reason)
    {
        // Does nothing when no session is held, so the RunAsync shutdown after a finished session
        // sends nothing.
        if (_sid == null) return;
        await _signaling.SendAsync(new { t = "session.end", sid = _sid, reason });
        // Only "timeout" gets its own local message; every other reason shares one.
        CloseLocal(reason == "timeout" ? "No se pudo reconectar en 60 s." : "Sesión terminada.");
    }

    private void CloseLocal(string message)
    {
        _reconnectWait?.Cancel(); _reconnectWait = null;
        // The fields are cleared before Dispose, so a Closed event raised during disposal finds no
        // matching session; a pending _incomingSid is left as it is.
        var s = _session; _session = null; _sid = null; _ice = null; s?.Dispose();
        _ui.SessionEnded(message);
    }

    /// <summary>File-offer modal text: bytes in the largest fitting unit.</summary>
    public static string Size(long b) => b < 1_048_576 ? $"{b / 1024.0:0} KB"
        : b < 1_073_741_824 ? $"{b / 1_048_576.0:0.0} MB" : $"{b / 1_073_741_824.0:0.00} GB";
}
