/*
 * Integration tests that run devices against the shared test server from Stand.Server and check
 * identity registration, rejected and revoked clients, and file transfers over the relay. Each
 * fact starts its own devices and waits on observable state with Stand.Until. PairAsync joins two
 * devices in one session and gives each a FileTransfer. The two transfers talk through a pair of
 * WirePair links pointed at each other, while relay tickets arriving as signaling messages are
 * passed to each RelayTransport. The caller must invoke the returned Done delegate to dispose both
 * devices.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using ZenbeZa.Core;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Identity;
using ZenbeZa.Core.Signaling;

namespace ZenbeZa.Tests;

public class SignalingTests
{
    /// <summary>
    /// Any HTTP request through this handler throws, so a call that still succeeds with it has made
    /// no request at all.
    /// </summary>
    private sealed class NoNetwork : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            throw new InvalidOperationException("no debía registrar de nuevo");
    }

    [Fact]
    public async Task Registration_gives_an_id_that_a_reload_keeps()
    {
        var server = await Stand.Server;
        var path = Path.Combine(CoreTests.TempDir(), "equipo.identity");
        var info = new DeviceInfo("PC", "test", "1.1.0");
        string id;
        // The first identity is disposed before b loads the same file, so b's RemoteId can only
        // come from what was saved on disk.
        using (var a = DeviceIdentity.LoadOrCreate(path))
        using (var http = new HttpClient())
            id = await a.EnsureRegisteredAsync(http, server, info);
        Assert.True(RemoteId.IsValid(id));
        using var b = DeviceIdentity.LoadOrCreate(path);
        Assert.Equal(id, b.RemoteId);
        using var none = new HttpClient(new NoNetwork());
        // The route is deliberately wrong and the client cannot send, so the only way to get the
        // id back is for EnsureRegisteredAsync to return the stored one without registering again.
        Assert.Equal(id, await b.EnsureRegisteredAsync(none, new Uri(server, "/otra/ruta"), info));
    }

    [Fact]
    public async Task Registration_with_a_bad_proof_is_refused()
    {
        using var http = new HttpClient();
        // Both fields hold the same short base64 filler, which cannot be a valid key and proof
        // pair, and the server must answer 400.
        var res = await http.PostAsync(new Uri(await Stand.Server, "/api/v1/devices/register"),
            JsonContent.Create(new { publicKey = "AAAA", proof = "AAAA" }));
        Assert.Equal(400, (int)res.StatusCode);
    }

    [Fact]
    public async Task Client_goes_online_and_a_licence_code_is_rejected_until_activated_again()
    {
        await using var ok = await Device.StartAsync("Libre");
        Assert.Equal(SignalingState.Online, ok.Client.State);

        await using var lic = await Device.StartAsync("Con licencia", license: "PPR-1234-ABCD", online: false);
        var states = new List<SignalingState>();
        // The handler may run on the client's own threads, so the list is locked on both writes
        // and reads.
        lic.Client.StateChanged += s => { lock (states) states.Add(s); };
        await Stand.Until(() => lic.Client.State == SignalingState.Rejected);
        Assert.Equal("license_invalid", lic.Client.RejectReason);
        // If the state is still Rejected after a 1.5 second wait, the client has not tried to
        // reconnect by itself.
        await Task.Delay(1500);
        Assert.Equal(SignalingState.Rejected, lic.Client.State);

        lic.Client.Activate("PPR-9999-ZZZZ");
        // The recorded Connecting state shows that Activate started a new attempt; the check that
        // the state is Rejected again shows that attempt was refused too.
        await Stand.Until(() => { lock (states) return states.Contains(SignalingState.Connecting) && lic.Client.State == SignalingState.Rejected; });
        Assert.Equal("license_invalid", lic.Client.RejectReason);
    }

    [Fact]
    public async Task A_revoked_device_lets_go_of_a_connection_the_server_keeps_open()
    {
        var released = new TaskCompletionSource();
        // Port 0 lets the OS pick a free port, and app.Urls.First() later reads the address that
        // was actually bound.
        await using var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        app.UseWebSockets();
        app.Map("/ws", async ctx =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await ws.SendAsync("""{"t":"device.revoked"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
            // The server never closes the socket itself; it keeps reading until the client sends
            // Close or the socket fails, so released completes only once the client lets go.
            try { while ((await ws.ReceiveAsync(new byte[1024], default)).MessageType != WebSocketMessageType.Close) { } } catch { }
            released.TrySetResult();
        });
        await app.StartAsync();
        using var identity = DeviceIdentity.LoadOrCreate(Path.Combine(CoreTests.TempDir(), "equipo.identity"));
        await using var client = new SignalingClient(new Uri(app.Urls.First()), identity, new DeviceInfo("Baja", "test", "1.1.0"));
        client.Start();
        await Stand.Until(() => client.State == SignalingState.Rejected);
        // Its receive loop ends, so a later Activate runs the only loop.
        await released.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("revoked", client.RejectReason);
    }

    /// <summary>Two devices in one session, each with a FileTransfer on its own RelayTransport.</summary>
    private static async Task<(FileTransfer Sender, FileTransfer Receiver, WirePair ToReceiver, string Downloads, Func<ValueTask> Done)> PairAsync()
    {
        var server = await Stand.Server;
        var a = await Device.StartAsync("Técnico");
        var b = await Device.StartAsync("Cliente");
        // Handshake order: a requests, b reads the sid from connect.incoming and accepts, and a
        // waits for session.ready before any relay is built.
        await a.Client.SendAsync(new { t = "connect.request", to = b.Id, mode = "attended" });
        var sid = (string)(await b.Next("connect.incoming"))["sid"]!;
        await b.Client.SendAsync(new { t = "connect.accept", sid });
        await a.Next("session.ready");
        RelayTransport Relay(Device d)
        {
            // Outgoing relay messages go over the device's own signaling client, and only
            // relay.ticket messages are passed on to OnTicket.
            var r = new RelayTransport(server, sid, m => d.Client.SendAsync(m));
            d.Client.MessageReceived += m => { if ((string?)m["t"] == "relay.ticket") r.OnTicket(m); };
            return r;
        }
        var downloads = CoreTests.TempDir();
        var toReceiver = new WirePair();
        var toSender = new WirePair();
        var sender = new FileTransfer(toReceiver, Relay(a), CoreTests.TempDir());
        var receiver = new FileTransfer(toSender, Relay(b), downloads);
        // Each link's Peer is set after both transfers exist, because each transfer is built with
        // the link that leads to the other one.
        toReceiver.Peer = receiver;
        toSender.Peer = sender;
        return (sender, receiver, toReceiver, downloads, async () => { await a.DisposeAsync(); await b.DisposeAsync(); });
    }

    [Fact]
    public async Task A_file_crosses_the_relay_when_accepted()
    {
        var (sender, receiver, _, downloads, done) = await PairAsync();
        receiver.Offered += f => f.Accept();
        var src = Path.Combine(CoreTests.TempDir(), "datos.bin");
        // 200,000 random bytes make sure the contents are checked byte for byte against the
        // downloaded copy.
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(src, bytes);

        var result = await sender.SendAsync(src);
        Assert.Equal(TransferState.Done, result.State);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(downloads, "datos.bin")));
        await done();
    }

    [Fact]
    public async Task A_rejected_or_altered_file_fails()
    {
        var (sender, receiver, toReceiver, downloads, done) = await PairAsync();
        var src = Path.Combine(CoreTests.TempDir(), "nota.txt");
        await File.WriteAllTextAsync(src, "hola");

        var accept = false;
        receiver.Offered += f => { if (accept) f.Accept(); else f.Reject(); };
        var rejected = await sender.SendAsync(src);
        // A refusal on the receiving side ends the send as Failed, with Error set to "user".
        Assert.Equal((TransferState.Failed, "user"), (rejected.State, rejected.Error));

        var received = new List<TransferProgress>();
        accept = true;
        receiver.Progress += p => { lock (received) received.Add(p); };
        // The sha256 value is replaced with 64 zeros, so the received data cannot match the
        // announced hash.
        toReceiver.Tamper = json => Regex.Replace(json, "\"sha256\":\"[0-9a-f]+\"", $"\"sha256\":\"{new string('0', 64)}\"");
        var bad = await sender.SendAsync(src);
        Assert.Equal(TransferState.Failed, bad.State);
        // The receiver must report the failure through its own Progress event. The empty downloads
        // folder then shows that no partial file was left behind.
        await Stand.Until(() => { lock (received) return received.Any(p => p.State == TransferState.Failed); });
        Assert.Empty(Directory.GetFiles(downloads));
        await done();
    }

    [Fact]
    public async Task A_send_cancelled_while_its_offer_waits_withdraws_the_offer()
    {
        var (sender, receiver, _, downloads, done) = await PairAsync();
        var src = Path.Combine(CoreTests.TempDir(), "espera.txt");
        await File.WriteAllTextAsync(src, "hola");
        var offers = new List<IncomingFile>();
        receiver.Offered += f => { lock (offers) offers.Add(f); };
        var withdrawn = 0;
        // Progress may fire on another thread, so the count is kept with Interlocked.
        receiver.Progress += p => { if (p.State == TransferState.Cancelled) Interlocked.Increment(ref withdrawn); };

        var send = sender.SendAsync(src);
        await Stand.Until(() => { lock (offers) return offers.Count == 1; });
        sender.Cancel(offers[0].Fid);
        // The send must end Cancelled, and the receiver must see exactly one Cancelled report for
        // the withdrawn offer.
        Assert.Equal((TransferState.Cancelled, 1), ((await send).State, withdrawn));
        // An accept after the withdrawal opens nothing.
        offers[0].Accept();
        Assert.Empty(Directory.GetFiles(downloads));
        await done();
    }
}
