using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using ZenbeZa.Agent;
using W = Microsoft.Web.WebView2.Wpf;

namespace ZenbeZa.App;

/// <summary>Ventana principal: la pantalla web de estado sobre la estación WebView2.
/// Se crea oculta; el cierre normal sólo la oculta (la app es de bandeja).</summary>
internal sealed class MainWindow : Window
{
    private readonly W.WebView2 _web = new();
    private readonly AgentRuntime _runtime;
    public bool Exiting { get; set; }

    public MainWindow(AgentRuntime runtime)
    {
        _runtime = runtime;
        Title = "JaltaRen Remote";
        MinWidth = 420; MinHeight = 480;
        var area = SystemParameters.WorkArea;
        // Limited to the work area minus 40, so it fits small screens; for example a 1024-wide
        // work area gives a width of 984.
        Width = Math.Min(1100, area.Width - 40);
        Height = Math.Min(720, area.Height - 40);
        Background = Theme.Bg;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/ZenbeZa.ico")); } catch { }
        Content = _web;
        // Tray exit sets Exiting first; any other close cancels and hides instead.
        Closing += (_, e) =>
        {
            if (Exiting) return; // salida real desde la bandeja
            e.Cancel = true;     // cerrar la ventana no corta el cliente: queda en la bandeja
            Hide();
        };
    }

    public async Task LoadAsync(string origin)
    {
        // Browser profile lives under the app data folder, not beside the program.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AgentPaths.DataDir, "WebView2"));
        await _web.EnsureCoreWebView2Async(env);
        var cw = _web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;
        // la ventana no navega a ningún lado: sus enlaces abren el navegador del usuario
        cw.NavigationStarting += (_, e) =>
        {
            // Prefix test: anything outside the bridge origin is cancelled and handed to
            // OpenExternal.
            if (!e.Uri.StartsWith(origin, StringComparison.OrdinalIgnoreCase))
            { e.Cancel = true; OpenExternal(e.Uri); }
        };
        cw.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        // la pantalla web puede leer el portapapeles
        cw.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead) e.State = CoreWebView2PermissionState.Allow;
        };
        cw.Navigate(origin + "/");
    }

    private static void OpenExternal(string uri)
    {
        // Only https addresses reach the shell; other schemes are dropped.
        if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
    }

    public void ShowAndActivate()
    {
        Show();
        // Show alone leaves a minimized window minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
