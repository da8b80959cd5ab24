/*
 * End-to-end tests of HostAgent against the in-process signaling server. One registered device
 * runs the agent with TestUi, which records each callback as a prefixed string and returns answers
 * the test sets. Another device plays the viewer with a SIPSorcery peer connection, a control data
 * channel and a FileTransfer over the relay. Tests walk the protocol by message type:
 * connect.request, session.ready, rtc.offer and rtc.answer, then auth.challenge and auth.proof for
 * unattended access. Each wait polls until a message or UI entry appears, and each Next removes
 * the message it returns, so no message is matched twice.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using ZenbeZa.Agent;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Security;

namespace ZenbeZa.Tests;

/// <summary>What HostAgent shows the user, recorded; answers set by the test.</summary>
public sealed class TestUi : IHostUi
{
    /// <summary>
    /// The list is locked because the agent calls back from its own task while the test polls Saw.
    /// </summary>
    private readonly List<string> _seen = [];
    public Func<IncomingRequest, bool> Accept { get; set; } = _ => true;
    public bool AcceptFiles { get; set; } = true;
    private void Add(string s) { lock (_seen) _seen.Add(s); }
    /// <summary>
    /// Entries are matched by prefix because many end in variable text, such as a lock time or a
    /// log message.
    /// </summary>
    public bool Saw(string prefix) { lock (_seen) return _seen.Any(s => s.StartsWith(prefix)); }
    public Task Until(string prefix) => Stand.Until(() => Saw(prefix));

    public void Log(string text) => Add("log " + text);
    public Task<bool> AskAcceptAsync(IncomingRequest request, TimeSpan timeout) { Add("ask " + request.FromName); return Task.FromResult(Accept(request)); }
    public void UnattendedEntering(IncomingRequest request) => Add("entering");
    public void UnattendedRejected(IncomingRequest request, string reason) => Add("rejected " + reason);
    public void SessionStarted(string peerName, string peerId, bool unattended) => Add($"started {peerName}");
    public void SessionAuthorized() => Add("authorized");
    /// <summary>
    /// The suffix locked is added only when a lock end is given. The lockout test waits for failed
    /// 1 locked.
    /// </summary>
    public void AuthFailed(int left, DateTimeOffset? lockedUntil) => Add($"failed {left} {(lockedUntil is null ? "" : "locked")}");
    public void Reconnecting(bool reconnecting) => Add("reconnecting " + reconnecting);
    public void SessionEnded(string message) => Add("ended " + message);
    public void RequestCancelled(string reason) => Add("cancelled " + reason);
    public void ChatReceived(string text) => Add("chat " + text);
    public Task<bool> AskFileAsync(string name, long size) { Add("file? " + name); return Task.FromResult(AcceptFiles); }
    public void FileProgress(TransferProgress progress) => Add($"progress {progress.Direction} {progress.State}");
}

/// <summary>The viewer's side, played with a second device and a stand-in peer connection.</summary>
public sealed class Viewer : IFileWire
{
    /// <summary>
    /// Every control-channel message lands here for Next. File messages also go to Files first.
    /// </summary>
    private readonly List<JsonObject> _control = [];
    public required Device Device { get; init; }
    public string Sid { get; private set; } = "";
    public RTCPeerConnection Pc { get; private set; } = new();
    public RTCDataChannel? Control { get; private set; }
    public FileTransfer? Files { get; private set; }
    public string Offer { get; private set; } = "";
    public string Answer { get; private set; } = "";
    public string Downloads { get; } = CoreTests.TempDir();
    /// <summary>
    /// FileTransfer sends through this wire, which counts as open only once the control channel is
    /// open.
    /// </summary>
    public bool IsOpen => Control?.readyState == RTCDataChannelState.open;
    public void SendText(string json) => Control!.send(json);
    public void Send(object m) => Control!.send(JsonSerializer.Serialize(m));

    /// <summary>Asks the host for a session; null when the request ends before session.ready.</summary>
    public async Task<string?> RequestAsync(string hostId, string mode)
    {
        await Device.Client.SendAsync(new { t = "connect.request", to = hostId, mode });
        // Either outcome ends the wait. On failure the reason from session.ended, such as user,
        // busy or policy, is returned. Null means session.ready came with a sid.
        await Stand.Until(() => Device.Got("session.ready") || Device.Got("session.ended"));
        if (!Device.Got("session.ready")) return (string?)(await Device.Next("session.ended"))["reason"];
        Sid = (string)(await Device.Next("session.ready"))["sid"]!;
        return null;
    }

    /// <summary>Offer with the control channel and a receive-only video track; waits for connected.</summary>
    public async Task ConnectAsync(Uri server)
    {
        // A fresh connection each time lets a test connect again after closing the old one or
        // ending a session.
        Pc = new RTCPeerConnection();
        // The receive-only H.264 track puts a video section in the offer.
        Pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, 102), MediaStreamStatusEnum.RecvOnly));
        Control = await Pc.createDataChannel("control");
        Control.onmessage += (_, _, data) =>
        {
            var m = JsonNode.Parse(data)!.AsObject();
            if (((string?)m["t"])!.StartsWith("file.")) Files!.OnText(JsonDocument.Parse(data).RootElement);
            lock (_control) _control.Add(m);
        };
        // Relay tickets arrive over signaling and are handed to the relay. FileTransfer gets that
        // relay, while this viewer serves as its control wire.
        var relay = new RelayTransport(server, Sid, m => Device.Client.SendAsync(m));
        Device.Client.MessageReceived += m => { if ((string?)m["t"] == "relay.ticket") relay.OnTicket(m); };
        Files = new FileTransfer(this, relay, Downloads);
        var offer = Pc.createOffer();
        // The offer and answer SDP are kept because ProveAsync binds the proof to their
        // fingerprints.
        Offer = offer.sdp;
        await Pc.setLocalDescription(offer);
        await Device.Client.SendAsync(new { t = "rtc.offer", sid = Sid, sdp = Offer });
        Answer = (string)(await Device.Next("rtc.answer"))["sdp"]!;
        Pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = Answer });
        await Stand.Until(() => IsOpen);
    }

    public Task<JsonObject> Next(string t) => Stand.Take(_control, t);

    /// <summary>Answers the host's challenge with a proof for that password.</summary>
    public async Task<JsonObject> ProveAsync(string password)
    {
        var ch = await Next("auth.challenge");
        // The key comes from the password and the challenge's salt. The proof covers the nonce,
        // then the answer's fingerprint, then the offer's, which is the order Verify checks.
        var key = UnattendedConfig.DeriveKey(password, Convert.FromBase64String((string)ch["salt"]!));
        var mac = UnattendedConfig.Proof(key, (string)ch["nonce"]!, UnattendedConfig.Fingerprint(Answer)!, UnattendedConfig.Fingerprint(Offer)!);
        Send(new { t = "auth.proof", mac = Convert.ToBase64String(mac) });
        return await Next("auth.result");
    }
}

public class SessionTests
{
    /// <summary>
    /// With run set to false, the agent loop stays stopped so a test can queue requests first. With
    /// no config, unattended access is off.
    /// </summary>
    private static async Task<(HostAgent Host, TestUi Ui, Device HostDevice, Uri Server)> HostAsync(UnattendedConfig? cfg = null, bool run = true)
    {
        var server = await Stand.Server;
        var device = await Device.StartAsync("Recepción");
        var ui = new TestUi();
        var host = new HostAgent(device.Client, server, cfg ?? new UnattendedConfig(), ui);
        if (run) _ = Task.Run(host.RunAsync);
        return (host, ui, device, server);
    }

    private static async Task<Viewer> ViewerAsync(string name = "Técnico") => new() { Device = await Device.StartAsync(name) };

    /// <summary>An attended session, accepted and connected.</summary>
    private static async Task<(HostAgent Host, TestUi Ui, Device HostDevice, Uri Server, Viewer Viewer)> SessionAsync()
    {
        var (host, ui, hostDevice, server) = await HostAsync();
        var viewer = await ViewerAsync();
        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "attended"));
        await viewer.ConnectAsync(server);
        return (host, ui, hostDevice, server, viewer);
    }

    [Fact]
    public async Task Attended_request_is_asked_connected_and_authorized_and_others_get_busy()
    {
        var (host, ui, hostDevice, server) = await HostAsync();
        var viewer = await ViewerAsync();
        // A refusal from the user ends the request with reason user.
        ui.Accept = _ => false;
        Assert.Equal("user", await viewer.RequestAsync(hostDevice.Id, "attended"));

        ui.Accept = _ => true;
        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "attended"));
        await viewer.ConnectAsync(server);
        Assert.True((bool)(await viewer.Device.Next("session.auth"))["ok"]!);
        Assert.True(ui.Saw("started Técnico") && ui.Saw("ask Técnico"));

        var other = await ViewerAsync("Otro");
        // While a session runs, any other request gets busy.
        Assert.Equal("busy", await other.RequestAsync(hostDevice.Id, "attended"));
        // Capture can't open here: the session logs why and goes on.
        await ui.Until("log La pantalla no se puede transmitir: ");
        host.SendChat("sigo aquí");
        Assert.Equal("sigo aquí", (string?)(await viewer.Next("chat"))["text"]);
    }

    [Fact]
    public async Task Unattended_policy_and_a_good_proof()
    {
        var (host, ui, hostDevice, server) = await HostAsync();
        var viewer = await ViewerAsync();
        Assert.Equal("policy", await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await ui.Until("rejected acceso desatendido desactivado");

        // A new config takes effect on the next request. An allow-list without the viewer is
        // refused with policy.
        host.Unattended = UnattendedConfig.Create("clave12345", [Core.RemoteId.Generate()]);
        Assert.Equal("policy", await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await ui.Until("rejected técnico no autorizado");

        host.Unattended = UnattendedConfig.Create("clave12345", [viewer.Device.Id]);
        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await viewer.ConnectAsync(server);
        // Before the proof, files are refused.
        var early = Path.Combine(CoreTests.TempDir(), "antes.txt");
        await File.WriteAllTextAsync(early, "x");
        Assert.Equal("policy", (await viewer.Files!.SendAsync(early)).Error);
        var result = await viewer.ProveAsync("clave12345");
        // A good proof returns ok with three tries left. The server then sends session.auth, and
        // the UI sees authorized.
        Assert.Equal((true, 3), ((bool)result["ok"]!, (int)result["left"]!));
        Assert.True((bool)(await viewer.Device.Next("session.auth"))["ok"]!);
        await ui.Until("authorized");
        Assert.True(ui.Saw("entering"));
    }

    [Fact]
    public async Task A_request_after_an_unattended_accept_is_busy_and_the_password_still_asked()
    {
        var (host, ui, hostDevice, server) = await HostAsync(UnattendedConfig.Create("clave12345"), run: false);
        var viewer = await ViewerAsync();
        var other = await ViewerAsync("Otro");
        // Both requests wait in the agent's queue, so the second comes before the first's session.ready.
        var first = viewer.RequestAsync(hostDevice.Id, "unattended");
        // Each connect.incoming at the host device shows that a request reached it while the loop
        // is still stopped.
        await hostDevice.Next("connect.incoming");
        await other.Device.Client.SendAsync(new { t = "connect.request", to = hostDevice.Id, mode = "attended" });
        await hostDevice.Next("connect.incoming");
        // Only now does the agent start, with both requests queued. The unattended one wins and
        // the attended one gets busy, yet the proof is still required.
        _ = Task.Run(host.RunAsync);
        Assert.Null(await first);
        Assert.Equal("busy", (string?)(await other.Device.Next("session.ended"))["reason"]);
        await viewer.ConnectAsync(server);
        Assert.True((bool)(await viewer.ProveAsync("clave12345"))["ok"]!);
        await ui.Until("authorized");
    }

    [Fact]
    public async Task Wrong_proofs_count_down_end_the_session_and_lock_the_controller_out()
    {
        var (host, ui, hostDevice, server) = await HostAsync();
        var viewer = await ViewerAsync();
        host.Unattended = UnattendedConfig.Create("clave12345");
        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await viewer.ConnectAsync(server);
        // A wrong password leaves 2. Two proofs with a well-formed but wrong MAC then bring it to
        // 1 and 0, and the session ends with error.
        Assert.Equal(2, (int)(await viewer.ProveAsync("otraclave1"))["left"]!);
        for (var left = 1; left >= 0; left--)
        {
            viewer.Send(new { t = "auth.proof", mac = "AAAA" });
            Assert.Equal(left, (int)(await viewer.Next("auth.result"))["left"]!);
        }
        Assert.Equal("error", (string?)(await viewer.Device.Next("session.ended"))["reason"]);

        // Two more failures make five: locked out at once and for the next request.
        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await viewer.ConnectAsync(server);
        // ProveAsync with the wrong password is the fourth failure and the raw proof below is the
        // fifth, which ends the session and locks.
        await viewer.ProveAsync("otraclave1");
        viewer.Send(new { t = "auth.proof", mac = "AAAA" });
        await viewer.Device.Next("session.ended");
        await ui.Until("failed 1 locked");
        // The lock now refuses the next unattended request before any session starts.
        Assert.Equal("policy", await viewer.RequestAsync(hostDevice.Id, "unattended"));
        await ui.Until("rejected bloqueado hasta");
    }

    [Fact]
    public async Task Chat_and_a_file_each_way_through_the_relay()
    {
        var (host, ui, hostDevice, server, viewer) = await SessionAsync();

        viewer.Send(new { t = "chat", text = "hola" });
        await ui.Until("chat hola");
        host.SendChat("buenas");
        Assert.Equal("buenas", (string?)(await viewer.Next("chat"))["text"]);

        // The name is unique because the host saves into the shared default download folder, and
        // the file is deleted after the check.
        var name = $"al-anfitrion-{Guid.NewGuid():N}.txt";
        var src = Path.Combine(CoreTests.TempDir(), name);
        await File.WriteAllTextAsync(src, "del técnico");
        Assert.Equal(TransferState.Done, (await viewer.Files!.SendAsync(src)).State);
        Assert.Equal("del técnico", await File.ReadAllTextAsync(Path.Combine(FileTransfer.DefaultDownloadDir(), name)));
        File.Delete(Path.Combine(FileTransfer.DefaultDownloadDir(), name));
        // With files declined, the send ends with error user.
        ui.AcceptFiles = false;
        Assert.Equal("user", (await viewer.Files.SendAsync(src)).Error);

        // The viewer accepts every offer, saving files into its own Downloads directory.
        viewer.Files.Offered += f => f.Accept();
        var back = Path.Combine(CoreTests.TempDir(), "al-tecnico.txt");
        await File.WriteAllTextAsync(back, "del cliente");
        host.SendFile(back);
        // Waits for the host's send to finish before reading the copy.
        await ui.Until("progress Send Done");
        Assert.Equal("del cliente", await File.ReadAllTextAsync(Path.Combine(viewer.Downloads, "al-tecnico.txt")));
    }

    [Fact]
    public async Task A_dropped_connection_is_held_and_resumed_by_a_new_offer()
    {
        var (host, ui, hostDevice, server, viewer) = await SessionAsync();
        // Closing the viewer's connection leaves the host in session and reporting reconnecting.
        viewer.Pc.close();
        await ui.Until("reconnecting True");
        Assert.True(host.InSession);
        // A restart on the same sid gets session.resume with role controller. A new offer on a new
        // connection then carries chat again.
        await viewer.Device.Client.SendAsync(new { t = "rtc.restart", sid = viewer.Sid });
        Assert.Equal("controller", (string?)(await viewer.Device.Next("session.resume"))["role"]);
        await viewer.ConnectAsync(server);
        host.SendChat("de vuelta");
        Assert.Equal("de vuelta", (string?)(await viewer.Next("chat"))["text"]);
    }

    [Fact]
    public async Task Session_end_from_either_side()
    {
        var (host, ui, hostDevice, server, viewer) = await SessionAsync();
        // Ending from the viewer goes over signaling. The host reports it and leaves the session,
        // and the viewer also gets session.ended.
        await viewer.Device.Client.SendAsync(new { t = "session.end", sid = viewer.Sid, reason = "user" });
        await ui.Until("ended El técnico terminó la sesión.");
        Assert.False(host.InSession);
        await viewer.Device.Next("session.ended");

        Assert.Null(await viewer.RequestAsync(hostDevice.Id, "attended"));
        await viewer.ConnectAsync(server);
        // Ending from the host reaches the viewer with by set to host.
        host.EndSession();
        Assert.Equal("host", (string?)(await viewer.Device.Next("session.ended"))["by"]);
        await ui.Until("ended Sesión terminada.");
    }
}
