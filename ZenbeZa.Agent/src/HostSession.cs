using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Security;
using ZenbeZa.Core.Streaming;
using ZenbeZa.Engine.Capture;
using ZenbeZa.Engine.Encoding;
using ZenbeZa.Engine.Streaming;

namespace ZenbeZa.Agent;

/// <summary>
/// The host's side of one peer connection: answers the viewer's offer, runs the "control" data
/// channel (chat, files, the unattended password check) and streams the screen once the
/// connection is up and the session is authorized.
/// </summary>
public sealed class HostSession : IFileWire, IDisposable
{
    private const int AuthTries = 3;
    private readonly RTCPeerConnection _pc;
    private readonly QualityProfile _profile;
    private readonly UnattendedConfig? _unattended;
    private readonly string _nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly RetransmitBuffer _sent = new();
    private string _fpHost = "", _fpViewer = "";
    private RTCDataChannel? _control;
    private int _left = AuthTries;
    private volatile bool _authorized, _connected, _stopping, _keyframe;
    private int _videoPt = 96;
    private Thread? _capture;
    private RateController? _rate;
    private long _lastReport;
    private int _closed;

    public FileTransfer Files { get; }
    public event Action<string>? ChatReceived;
    /// <summary>Each checked password proof: whether it was good and the tries left.</summary>
    public event Action<bool, int>? AuthResult;
    /// <summary>Only the message for an established connection ends in "connected".</summary>
    public event Action<string>? Log;
    public event Action? Closed;

    private HostSession(RTCPeerConnection pc, RelayTransport relay, QualityProfile profile, UnattendedConfig? unattended)
    {
        _pc = pc;
        _profile = profile;
        _unattended = unattended;
        // An attended session was approved by the user; an unattended one waits for the proof.
        _authorized = unattended is null;
        Files = new FileTransfer(this, relay, FileTransfer.DefaultDownloadDir());
        pc.OnVideoFormatsNegotiated += formats => { if (formats.Count > 0) _videoPt = formats[0].FormatID; };
        pc.onconnectionstatechange += OnState;
        pc.ondatachannel += dc => { if (dc.label == "control") Attach(dc); };
        pc.OnReceiveReport += OnRtcp;
    }

    /// <summary>The server's ICE list (urls, username, credential); null gives none.</summary>
    public static List<RTCIceServer> ToSipIceServers(JsonArray? ice) =>
        ice?.OfType<JsonObject>().Select(s => new RTCIceServer
        {
            urls = s["urls"] is JsonArray list ? string.Join(",", list.Select(u => (string?)u)) : (string?)s["urls"] ?? "",
            username = (string?)s["username"],
            credential = (string?)s["credential"],
        }).ToList() ?? [];

    /// <summary>Answers the viewer's offer; returns the session and the answer's SDP.</summary>
    public static async Task<(HostSession, string)> AcceptOfferAsync(string offerSdp, List<RTCIceServer> iceServers,
        Action<RTCIceCandidate> onLocalCandidate, RelayTransport relay, QualityProfile? profile, UnattendedConfig? unattended)
    {
        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = iceServers });
        // The screen goes out on one send-only H.264 track.
        pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, 96), MediaStreamStatusEnum.SendOnly));
        pc.onicecandidate += onLocalCandidate;
        // An unset profile reads as Speed.
        var session = new HostSession(pc, relay, profile ?? default, unattended);
        var result = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offerSdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            session.Dispose();
            throw new InvalidOperationException("Oferta del visor rechazada: " + result);
        }
        var answer = pc.createAnswer();
        // The password proof is bound to both DTLS fingerprints.
        session._fpHost = UnattendedConfig.Fingerprint(answer.sdp) ?? "";
        session._fpViewer = UnattendedConfig.Fingerprint(offerSdp) ?? "";
        await pc.setLocalDescription(answer);
        return (session, answer.sdp);
    }

    public void AddRemoteCandidate(string candidate, string? sdpMid, ushort? sdpMLineIndex) =>
        _pc.addIceCandidate(new RTCIceCandidateInit { candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = sdpMLineIndex ?? 0 });

    public void SendChat(string text) => Send(new JsonObject { ["t"] = "chat", ["text"] = text });

    bool IFileWire.IsOpen => _control?.readyState == RTCDataChannelState.open;

    void IFileWire.SendText(string json) => _control?.send(json);

    private void Send(JsonObject m)
    {
        if (_control is { readyState: RTCDataChannelState.open } dc) dc.send(m.ToJsonString());
    }

    private void OnState(RTCPeerConnectionState state)
    {
        if (state == RTCPeerConnectionState.connected)
        {
            _connected = true;
            Log?.Invoke("Conexión con el visor: connected");
            if (_authorized) StartScreen();
            return;
        }
        Log?.Invoke($"Estado de la conexión ({state})");
        if (state is not (RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)) return;
        // The agent may hold the lost session for a resume without disposing it: the capture stops here.
        _stopping = true;
        if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke();
    }

    private void Attach(RTCDataChannel dc)
    {
        _control = dc;
        dc.onmessage += (_, _, data) => OnControl(data);
        if (dc.readyState == RTCDataChannelState.open) OnOpen(); else dc.onopen += OnOpen;
    }

    private void OnOpen()
    {
        // Unattended: the viewer proves the password before it gets anything else.
        if (_unattended is { } cfg)
            Send(new JsonObject { ["t"] = "auth.challenge", ["nonce"] = _nonce, ["salt"] = Convert.ToBase64String(cfg.Salt) });
    }

    private void OnControl(byte[] data)
    {
        JsonElement m;
        try { m = JsonDocument.Parse(data).RootElement; } catch (JsonException) { return; }
        var t = m.TryGetProperty("t", out var tp) ? tp.GetString() ?? "" : "";
        string Str(string name) => m.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        switch (t)
        {
            case "chat":
                ChatReceived?.Invoke(Str("text"));
                break;
            case "auth.proof":
                CheckProof(Str("mac"));
                break;
            case "file.offer" when !_authorized:
                // Until a good proof no file is taken.
                Send(new JsonObject { ["t"] = "file.reject", ["fid"] = Str("fid"), ["reason"] = "policy" });
                break;
            default:
                if (t.StartsWith("file.") && _authorized) Files.OnText(m);
                break;
        }
    }

    private void CheckProof(string mac)
    {
        if (_unattended is not { } cfg || _authorized || _left == 0) return;
        var ok = cfg.Verify(_nonce, _fpHost, _fpViewer, mac);
        if (ok) _authorized = true; else _left--;
        Send(new JsonObject { ["t"] = "auth.result", ["ok"] = ok, ["left"] = _left });
        AuthResult?.Invoke(ok, _left);
        if (ok && _connected) StartScreen();
    }

    // ------------------------------------------------------------------ screen

    /// <summary>Frame rate and maximum bitrate of each profile, from fastest to sharpest.</summary>
    private static (int Fps, int MaxKbps) Limits(QualityProfile p) => p switch
    {
        QualityProfile.Balanced => (30, 6000),
        QualityProfile.Quality => (20, 10000),
        _ => (60, 4000),
    };

    private void StartScreen()
    {
        lock (_sent)
        {
            if (_capture != null || _stopping) return;
            _capture = new Thread(CaptureLoop) { IsBackground = true, Name = "ZenbeZa captura" };
        }
        _capture.Start();
    }

    /// <summary>Primary display → encoder → RTP, paced by the rate controller, until Dispose or the
    /// connection's end.</summary>
    private void CaptureLoop()
    {
        DesktopDuplicator? screen = null;
        H264Encoder? encoder = null;
        try
        {
            var display = 0;
            try { display = DesktopDuplicator.EnumerateDisplays().FirstOrDefault(d => d.Primary)?.Index ?? 0; } catch { }
            screen = new DesktopDuplicator(display);
            var (profileFps, maxKbps) = Limits(_profile);
            _lastReport = Environment.TickCount64;
            var rate = _rate = new RateController(maxKbps);
            int kbps = rate.TargetKbps, fps = RateController.FpsFor(kbps, profileFps);
            var scale = 1.0;
            // libx264 takes the size and the frame rate only when opened: a change builds a new encoder.
            int width = 0, height = 0;
            H264Encoder Rebuild(DesktopDuplicator from)
            {
                encoder?.Dispose();
                (width, height) = (from.Width, from.Height);
                return new H264Encoder(width, height, scale, fps, kbps);
            }
            encoder = Rebuild(screen);
            var packetizer = new H264Packetizer((ushort)Random.Shared.Next(65536));
            var clock = Stopwatch.StartNew();
            long nextTick = 1000, lastKey = long.MinValue / 2;
            while (!_stopping)
            {
                var now = clock.ElapsedMilliseconds;
                if (screen.TryAcquire(1000 / fps, out var frame))
                {
                    // The viewer draws the cursor: position in the video's pixels, shape when new at the
                    // screen's size, which the scale brings to the video's.
                    if (frame.PointerMoved)
                        Send(new JsonObject { ["t"] = "pointer", ["x"] = (int)(frame.PointerX * scale), ["y"] = (int)(frame.PointerY * scale), ["visible"] = frame.PointerVisible, ["scale"] = scale });
                    if (frame.NewShape is { } s)
                        Send(new JsonObject { ["t"] = "pointer.shape", ["w"] = s.Width, ["h"] = s.Height, ["hx"] = s.HotX, ["hy"] = s.HotY, ["bgra"] = Convert.ToBase64String(s.Bgra) });
                    var key = _keyframe || now - lastKey >= RateController.KeyframeIntervalMs(kbps);
                    if ((frame.ImageUpdated || key) && screen.HasFrame)
                    {
                        // Reopen after a mode change, or the fall back to GDI, may change the size.
                        if (screen.Width != width || screen.Height != height) encoder = Rebuild(screen);
                        if (key) { _keyframe = false; lastKey = now; encoder.RequestKeyframe(); }
                        byte[]? au = null;
                        var current = encoder;
                        screen.MapLastFrame((pixels, pitch) => au = current.Encode(pixels, pitch));
                        if (au != null)
                            foreach (var packet in packetizer.Packetize(au, (uint)(now * 90))) SendRtp(packet);
                    }
                }
                if (now >= nextTick)
                {
                    nextTick = now + 1000;
                    bool changed;
                    lock (rate)
                    {
                        if (Environment.TickCount64 - _lastReport >= 5000) rate.OnFeedbackLost();
                        changed = rate.Tick() || rate.TargetKbps != kbps;
                    }
                    if (changed)
                    {
                        kbps = rate.TargetKbps;
                        var nextFps = RateController.FpsFor(kbps, profileFps);
                        var next = rate.RecommendedScale(scale, maxKbps);
                        if (next != scale || nextFps != fps)
                        {
                            (scale, fps) = (next, nextFps);
                            encoder = Rebuild(screen);
                        }
                        else encoder.SetRate(kbps, fps);
                    }
                }
                var rest = now + 1000 / fps - clock.ElapsedMilliseconds;
                if (rest > 0) Thread.Sleep((int)rest);
            }
        }
        catch (Exception ex)
        {
            // Chat, files and the password check go on without the screen.
            Log?.Invoke("La pantalla no se puede transmitir: " + ex.Message);
        }
        finally
        {
            encoder?.Dispose();
            screen?.Dispose();
        }
    }

    private void SendRtp(RtpVideoPacket p)
    {
        _sent.Add(p);
        _pc.VideoStream.SendRtpRaw(p.Payload, p.Timestamp, p.Marker ? 1 : 0, _videoPt, p.Seq);
    }

    /// <summary>Receiver reports feed the rate controller; NACKs are resent; PLI/FIR ask a keyframe.</summary>
    private void OnRtcp(IPEndPoint from, SDPMediaTypesEnum media, RTCPCompoundPacket rtcp)
    {
        if (media != SDPMediaTypesEnum.video) return;
        if (_rate is { } rate)
            foreach (var r in (rtcp.ReceiverReport?.ReceptionReports ?? []).Concat(rtcp.SenderReport?.ReceptionReports ?? []))
                lock (rate)
                {
                    _lastReport = Environment.TickCount64;
                    rate.OnReceiverReport(r.FractionLost);
                    if (RateController.RttFromReport(r.LastSenderReportTimestamp, r.DelaySinceLastSenderReport, DateTime.UtcNow) is { } rtt)
                        rate.OnRtt(rtt);
                }
        if (rtcp.Feedback is not { } fb) return;
        if (fb.Header.PacketType == RTCPReportTypesEnum.RTPFB && fb.Header.FeedbackMessageType == RTCPFeedbackTypesEnum.NACK)
            foreach (var p in _sent.Take(RetransmitBuffer.Expand(fb.PID, fb.BLP), Environment.TickCount64)) SendRtp(p);
        else if (fb.Header.PacketType == RTCPReportTypesEnum.PSFB &&
                 fb.Header.PayloadFeedbackMessageType is PSFBFeedbackTypesEnum.PLI or PSFBFeedbackTypesEnum.FIR)
            _keyframe = true;
    }

    public void Dispose()
    {
        // The capture loop sees this and frees the duplicator and the encoder.
        _stopping = true;
        Files.Dispose();
        _pc.close();
    }
}
