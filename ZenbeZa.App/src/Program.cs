/*
 * Keeps one instance per Windows user and shows its window when the program is launched again. The
 * first instance builds the WPF application, the agent runtime, the hidden main window and the
 * tray icon, then starts the local status bridge and the agent once the dispatcher runs.
 * AgentRuntime registers the device, creates signaling, the host and the viewer bridge so that
 * each can refer to the others, and then loads the web screen from the bridge origin. Messages
 * from that screen whose type starts with "app." are answered here. All other messages get null
 * and are left to the agent.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using ZenbeZa.Agent;
using ZenbeZa.Core;
using ZenbeZa.Core.Identity;
using ZenbeZa.Core.Security;

namespace ZenbeZa.App;

internal static class Program
{
    public const string DefaultServer = "https://signal.service.example";
    public const string Version = "1.1.0";

    [STAThread]
    private static int Main(string[] args)
    {
        // The name includes the user name, so each Windows user has a separate instance. `created`
        // is false when another process of the same user already holds the mutex.
        using var mutex = new Mutex(true, "ZenbeZa.App." + Environment.UserName, out bool created);
        // The auto-reset event is shared by name. A later launch sets it, which releases one wait
        // in the running instance, and the event then resets itself for the next launch.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "ZenbeZa.App.Show." + Environment.UserName);
        var background = args.Contains("--background");
        // A second instance always exits with 0 and starts nothing. A --background launch, as
        // autostart uses, does not signal, so signing in does not pop up the window.
        if (!created)
        {
            if (!background) showEvent.Set(); // ya corre: pedirle que se muestre (doble clic)
            return 0;
        }

        // "--server" followed by a URI replaces the default server. A malformed value makes the
        // Uri constructor throw before anything starts.
        var server = new Uri(Arg(args, "--server") ?? DefaultServer);
        Autostart.EnsureDefault(); // 1.ª vez: arranca con Windows y en segundo plano (apagable en la propia app)
        // Hiding or closing the window does not end the app. Only app.Shutdown, called from the
        // tray exit callback, ends it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        var runtime = new AgentRuntime(server);  // el agente (la conexión vive mientras viva el proceso)
        var main = new MainWindow(runtime);      // ventana web sobre la estación (se crea oculta)
        // The runtime is stopped before Shutdown, and Shutdown is what makes app.Run return below.
        var tray = new Tray(main, () => { runtime.Stop(); app.Shutdown(); });
        // This must be set before StartAsync, which passes Ui! to HostAgent.
        runtime.Ui = new WpfHostUi(tray);
        // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait after each
        // signal. The callback runs on the thread pool, so it is marshalled to the dispatcher.
        ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) =>
            app.Dispatcher.BeginInvoke(new Action(main.ShowAndActivate)), null, -1, false);

        app.Startup += async (_, _) =>
        {
            // A background start leaves the window hidden, and only the tray icon is visible.
            if (!background) main.Show();
            // This is not awaited. If the port is busy, LocalStatus swallows the failure and the
            // app carries on without the bridge.
            _ = LocalStatus.StartAsync(() => main.ShowAndActivate());
            // A registration, bridge or load failure is shown to the user, and the process stays
            // alive in the tray.
            try { await runtime.StartAsync(main); }
            catch (Exception ex)
            {
                main.ShowAndActivate();
                MessageBox.Show(main, "No se pudo conectar con el servidor de JaltaRen Remote.\n\n" + ex.Message,
                                "JaltaRen Remote", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        app.Run();
        // Disposing the tray once app.Run returns removes the icon from the notification area.
        tray.Dispose();
        return 0;
    }

    private static string? Arg(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}

/// <summary>Arranca el agente de este equipo: identidad, señalización, anfitrión y
/// puente de los visores, y responde a los mensajes de la pantalla web.</summary>
internal sealed class AgentRuntime
{
    private Uri _server;
    private ZenbeZa.Core.Signaling.SignalingClient? _signaling;
    private HostAgent? _host;
    private DeviceIdentity? _identity;

    public AgentRuntime(Uri server) => _server = server;
    public WpfHostUi? Ui { get; set; }
    /// <summary>
    /// This is null until StartAsync assigns it.
    /// </summary>
    public ViewerBridge Bridge { get; private set; } = null!;
    public string? MyId { get; private set; }

    public async Task StartAsync(MainWindow main)
    {
        Directory.CreateDirectory(AgentPaths.DataDir);
        _identity = DeviceIdentity.LoadOrCreate(Path.Combine(AgentPaths.DataDir, "equipo.identity"));
        var config = UnattendedConfig.Load(AgentPaths.UnattendedConfig);

        string id;
        var info = Info(config.Enabled);
        // The 15-second client is used only for registration and is disposed even when that
        // throws. The exception then reaches the Startup handler.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try { id = await _identity.EnsureRegisteredAsync(http, _server, info); }
        finally { http.Dispose(); }
        MyId = id;

        _signaling = new ZenbeZa.Core.Signaling.SignalingClient(_server, _identity, info) { License = LicenseCode.Load() };
        // Only a rejection whose reason starts with "license_" brings the window forward so the
        // user can enter a code. The call is marshalled to the UI thread.
        _signaling.StateChanged += s =>
        {
            if (s != ZenbeZa.Core.Signaling.SignalingState.Rejected) return;
            if (_signaling.RejectReason?.StartsWith("license_") == true)
                Application.Current.Dispatcher.BeginInvoke(new Action(main.ShowAndActivate));
        };
        HostAgent.InitializeMedia(AppContext.BaseDirectory);
        // The bridge and host refer to each other through lambdas that are evaluated later. While
        // _host is still null, `?.OwnsSid(...) == true` yields false.
        Bridge = new ViewerBridge(_signaling, id, _server, sid => _host?.OwnsSid(sid) == true);
        _host = new HostAgent(_signaling, _server, config, Ui!, sid => Bridge.IsViewerSid(sid));
        Ui!.Agent = _host;
        Bridge.ModeExtras["app"] = true;
        Bridge.ModeExtras["version"] = Program.Version;
        Bridge.AppMessage = OnAppMessage;
        // Bridge.Origin, which LoadAsync uses below, is read only after this call completes.
        await Bridge.StartAsync(0, AppContext.BaseDirectory);
        // The host loop runs on the thread pool without being awaited. Signaling starts only after
        // the bridge and host have been built and wired.
        _ = Task.Run(_host.RunAsync);
        _signaling.Start();
        await main.LoadAsync(Bridge.Origin);
    }

    /// <summary>Mensajes de la pantalla web dirigidos a la app; los que no son
    /// suyos devuelven null.</summary>
    private Task<JsonObject?> OnAppMessage(JsonObject m)
    {
        // A missing or non-matching "t" falls through to the null reply.
        switch ((string?)m["t"])
        {
            case "app.license.activate":
                // For example, "ppr 1234 abcd" becomes "PPR-1234-ABCD". A wrong length gives null
                // and an error reply.
                var code = LicenseCode.Normalize((string?)m["code"]);
                if (code == null) return Task.FromResult<JsonObject?>(new JsonObject
                {
                    ["t"] = "app.license",
                    ["error"] = "El código no es válido: debe verse así PPR-XXXX-XXXX.",
                });
                // The code is saved first, so it is loaded again on the next start, and then
                // handed to the live signaling client.
                LicenseCode.Save(code);
                _signaling!.Activate(code);
                return Task.FromResult<JsonObject?>(new JsonObject { ["t"] = "app.license", ["code"] = code });
            case "app.autostart.get":
                return Task.FromResult<JsonObject?>(AutostartState());
            case "app.autostart.set":
                // A missing "enabled" counts as false. Set returns null or an error text, and the
                // reply carries that text together with the current registry state.
                return Task.FromResult<JsonObject?>(AutostartState(Autostart.Set(((bool?)m["enabled"]).GetValueOrDefault())));
            case "app.unattended.get":
                return Task.FromResult<JsonObject?>(UnattendedState());
            case "app.unattended.set":
                {
                    // A missing password is checked as an empty string.
                    var password = (string?)m["password"] ?? "";
                    var pwError = UnattendedConfig.PasswordProblem(password);
                    if (pwError != null) return Task.FromResult<JsonObject?>(UnattendedState(pwError));
                    // acepta comas, punto y coma o saltos de línea, como en el instalador
                    var ids = ((string?)m["allowed"] ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(RemoteId.Normalize).ToList();
                    // Only the first invalid ID is reported, and nothing is saved.
                    var bad = ids.FirstOrDefault(x => !RemoteId.IsValid(x));
                    if (bad != null) return Task.FromResult<JsonObject?>(UnattendedState("El ID " + bad + " no es válido"));
                    var cfg = UnattendedConfig.Create(password, ids);
                    cfg.Save(AgentPaths.UnattendedConfig);
                    // The new configuration takes effect in the running host without a restart.
                    Apply(cfg);
                    return Task.FromResult<JsonObject?>(UnattendedState());
                }
            case "app.unattended.off":
                if (File.Exists(AgentPaths.UnattendedConfig)) File.Delete(AgentPaths.UnattendedConfig);
                // After the file is deleted, a default-constructed config is applied to the host
                // and to the advertised info.
                Apply(new UnattendedConfig());
                return Task.FromResult<JsonObject?>(UnattendedState());
        }
        return Task.FromResult<JsonObject?>(null); // no es de la app: lo gestiona el agente (visores)
    }

    /// <summary>
    /// The host and the device info sent through signaling are updated together, so both carry the
    /// same unattended flag.
    /// </summary>
    private void Apply(UnattendedConfig cfg)
    {
        _host!.Unattended = cfg;
        _signaling!.UpdateInfo(Info(cfg.Enabled));
    }

    public void Stop()
    {
        // The async stops are started but not awaited. app.Shutdown follows right after in the
        // exit callback.
        _ = LocalStatus.StopAsync();
        _host?.Stop();
        Bridge?.StopAsync();
        _signaling?.DisposeAsync();
    }

    private JsonObject UnattendedState(string? error = null)
    {
        // This reads the host's current config, so it reflects the last Apply.
        var cfg = _host!.Unattended;
        // Allowed IDs are passed through RemoteId.Format before they go to the web screen.
        var msg = new JsonObject
        {
            ["t"] = "app.unattended",
            ["enabled"] = cfg.Enabled,
            ["allowed"] = new JsonArray(cfg.AllowedIds.Select(x => (JsonNode?)RemoteId.Format(x)).ToArray()),
        };
        if (error != null) msg["error"] = error;
        return msg;
    }

    internal static JsonObject AutostartState(string? error = null)
    {
        // "enabled" is true when a Run entry exists under either HKLM or HKCU.
        var msg = new JsonObject { ["t"] = "app.autostart", ["enabled"] = Autostart.IsEnabled };
        if (error != null) msg["error"] = error;
        return msg;
    }

    private static DeviceInfo Info(bool unattended) => new(Environment.MachineName,
        System.Runtime.InteropServices.RuntimeInformation.OSDescription, Program.Version, unattended);
}
