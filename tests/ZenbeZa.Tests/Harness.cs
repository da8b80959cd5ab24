using System.Text.Json;
using System.Text.Json.Nodes;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Identity;
using ZenbeZa.Core.Signaling;
using ZenbeZa.Stubs;

namespace ZenbeZa.Tests;

/// <summary>The stand-in signaling server, started once in-process on a free loopback port.</summary>
public static class Stand
{
    private static readonly Lazy<Task<Uri>> Started = new(async () =>
    {
        var app = SignalServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new Uri(app.Urls.First());
    });
    public static Task<Uri> Server => Started.Value;

    public static async Task Until(Func<bool> done, int ms = 10_000)
    {
        for (var end = Environment.TickCount64 + ms; !done(); await Task.Delay(20))
            if (Environment.TickCount64 > end) throw new TimeoutException("condición no cumplida");
    }

    /// <summary>Waits for the first message of that kind in a list that others fill, and takes it out.</summary>
    public static async Task<JsonObject> Take(List<JsonObject> inbox, string t)
    {
        JsonObject? found = null;
        await Until(() =>
        {
            lock (inbox)
            {
                found = inbox.FirstOrDefault(m => (string?)m["t"] == t);
                if (found != null) inbox.Remove(found);
            }
            return found != null;
        });
        return found!;
    }
}

/// <summary>A registered device with its own signaling client; keeps every message it receives.</summary>
public sealed class Device : IAsyncDisposable
{
    private readonly List<JsonObject> _inbox = [];
    public required DeviceIdentity Identity { get; init; }
    public required SignalingClient Client { get; init; }
    public string Id => Identity.RemoteId!;

    public static async Task<Device> StartAsync(string name, string? license = null, bool online = true)
    {
        var server = await Stand.Server;
        var identity = DeviceIdentity.LoadOrCreate(Path.Combine(CoreTests.TempDir(), "equipo.identity"));
        using (var http = new HttpClient()) await identity.EnsureRegisteredAsync(http, server, new DeviceInfo(name, "test", "1.1.0"));
        var d = new Device { Identity = identity, Client = new SignalingClient(server, identity, new DeviceInfo(name, "test", "1.1.0")) { License = license } };
        d.Client.MessageReceived += m => { lock (d._inbox) d._inbox.Add(m); };
        d.Client.Start();
        if (online) await Stand.Until(() => d.Client.State == SignalingState.Online);
        return d;
    }

    /// <summary>Takes the first received message of that kind.</summary>
    public Task<JsonObject> Next(string t) => Stand.Take(_inbox, t);

    public bool Got(string t) { lock (_inbox) return _inbox.Any(m => (string?)m["t"] == t); }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        Identity.Dispose();
    }
}

/// <summary>The session's control channel for FileTransfer, crossed in memory; Tamper may rewrite.</summary>
public sealed class WirePair : IFileWire
{
    public FileTransfer? Peer { get; set; }
    public Func<string, string> Tamper { get; set; } = s => s;
    public bool IsOpen => true;
    public void SendText(string json) => Peer!.OnText(JsonDocument.Parse(Tamper(json)).RootElement);
}
