using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenbeZa.Agent;

namespace ZenbeZa.Tests;

public class BridgeTests
{
    /// <summary>The bridge as AgentRuntime starts it: a registered device's client, the program's folder.</summary>
    private static async Task<(ViewerBridge Bridge, Device Device)> BridgeAsync()
    {
        var device = await Device.StartAsync("Visor");
        var bridge = new ViewerBridge(device.Client, device.Id, await Stand.Server);
        bridge.ModeExtras["app"] = true;
        bridge.ModeExtras["version"] = "1.1.0";
        await bridge.StartAsync(0, AppContext.BaseDirectory);
        return (bridge, device);
    }

    private static async Task<ClientWebSocket> PageAsync(ViewerBridge bridge, string? origin = null)
    {
        var ws = new ClientWebSocket();
        // The bridge refuses a WebSocket whose Origin differs from its own, so pages send
        // bridge.Origin unless a test passes another.
        ws.Options.SetRequestHeader("Origin", origin ?? bridge.Origin);
        ws.Options.CollectHttpResponseDetails = true;
        await ws.ConnectAsync(new Uri(bridge.Origin.Replace("http", "ws") + "/bridge"), default);
        return ws;
    }

    private static Task Send(ClientWebSocket ws, object m) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(m), WebSocketMessageType.Text, true, default);

    private static async Task<JsonObject> Next(ClientWebSocket ws, string t)
    {
        // Each message must fit in one 64 KiB receive, because the text is parsed from r.Count
        // alone without checking EndOfMessage.
        var buf = new byte[64 * 1024];
        // The 10 s token makes a message that never arrives fail the test instead of hanging it.
        using var cts = new CancellationTokenSource(10_000);
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, cts.Token);
            // Messages of other kinds are dropped, so a later wait can't see them.
            if (JsonNode.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)) is JsonObject m && (string?)m["t"] == t) return m;
        }
    }

    [Fact]
    public async Task Mode_page_and_origin_check()
    {
        var (bridge, device) = await BridgeAsync();
        using var http = new HttpClient();
        var mode = await http.GetFromJsonAsync<JsonObject>(bridge.Origin + "/api/mode");
        Assert.Equal("id", (string?)mode!["mode"]);
        Assert.Equal(device.Id, (string?)mode["myId"]);
        Assert.Equal((await Stand.Server).GetLeftPart(UriPartial.Authority), (string?)mode["relay"]);
        Assert.True((bool)mode["app"]!);
        Assert.Equal("1.1.0", (string?)mode["version"]);
        Assert.Contains("app.js", await http.GetStringAsync(bridge.Origin + "/"));

        var foreign = new ClientWebSocket();
        foreign.Options.SetRequestHeader("Origin", "http://127.0.0.1:1");
        // Without CollectHttpResponseDetails, HttpStatusCode stays unset after the refused
        // handshake.
        foreign.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() => foreign.ConnectAsync(new Uri(bridge.Origin.Replace("http", "ws") + "/bridge"), default));
        Assert.Equal(403, (int)foreign.HttpStatusCode);
        await bridge.StopAsync();
    }

    [Fact]
    public async Task Only_whitelisted_kinds_reach_the_server()
    {
        var (bridge, _) = await BridgeAsync();
        await using var host = await Device.StartAsync("Anfitrión");
        using var page = await PageAsync(bridge);
        Assert.Equal("online", (string?)(await Next(page, "bridge.state"))["state"]);
        await Send(page, new { t = "connect.request", to = host.Id, mode = "attended" });
        var sid = (string)(await host.Next("connect.incoming"))["sid"]!;
        await host.Client.SendAsync(new { t = "connect.accept", sid });
        Assert.Equal(sid, (string?)(await Next(page, "session.ready"))["sid"]);

        await Send(page, new { t = "session.auth", sid, ok = true });
        await Send(page, new { t = "rtc.offer", sid, sdp = "v=0" });
        Assert.Equal("v=0", (string?)(await host.Next("rtc.offer"))["sdp"]);
        // session.auth from the page is not whitelisted and never reaches the host, while
        // rtc.offer is passed on.
        Assert.False(host.Got("session.auth"));
        await Send(page, new { t = "history.get" });
        // History lists newest first, so item 0 is the session just made.
        var last = ((JsonArray)(await Next(page, "history"))["items"]!)[0]!;
        Assert.Equal((host.Id, "controller"), ((string?)last["peerId"], (string?)last["role"]));
        page.Abort();
        await bridge.StopAsync();
    }

    [Fact]
    public async Task Favorites_answer_with_the_stored_list()
    {
        var (bridge, _) = await BridgeAsync();
        using var page = await PageAsync(bridge);
        var id = Core.RemoteId.Generate();
        // The id goes in with spaces and the name padded, and both come back normalized.
        await Send(page, new { t = "fav.save", id = Core.RemoteId.Format(id), name = "  Oficina  " });
        var saved = (JsonArray)(await Next(page, "favorites"))["items"]!;
        Assert.Contains(saved, f => (string?)f!["id"] == id && (string?)f["name"] == "Oficina");
        await Send(page, new { t = "fav.delete", id });
        var after = (JsonArray)(await Next(page, "favorites"))["items"]!;
        Assert.DoesNotContain(after, f => (string?)f!["id"] == id);
        page.Abort();
        await bridge.StopAsync();
    }
}
