/*
 * Tray icon built with Windows Forms inside the WPF app. Its menu either shows the main window or
 * flags the window for a real close and runs the exit callback. Balloon notices and the tooltip
 * text are changed from here.
 */
using System.Drawing;
using System.Windows;
using WF = System.Windows.Forms;

namespace ZenbeZa.App;

/// <summary>Icono de la bandeja: doble clic la abre, clic derecho abre el menú.
/// Los avisos salen como burbuja nativa.</summary>
internal sealed class Tray : IDisposable
{
    private readonly WF.NotifyIcon _icon;
    private readonly Icon _normal;

    public Tray(MainWindow main, Action exit)
    {
        // The icon comes from the same embedded resource the window uses.
        _normal = new Icon(System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/ZenbeZa.ico")).Stream);
        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("Abrir JaltaRen Remote", null,
            (_, _) => main.ShowAndActivate());
        menu.Items.Add(new WF.ToolStripSeparator());
        // Exiting is set before Close, so the window's Closing handler lets it close instead of
        // hiding it. The exit callback then stops the runtime and shuts the app down.
        menu.Items.Add("Salir", null, (_, _) => { main.Exiting = true; main.Close(); exit(); });
        _icon = new WF.NotifyIcon
        {
            Icon = _normal, Text = "JaltaRen Remote", Visible = true, ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => main.ShowAndActivate();
    }

    /// <summary>
    /// The balloon is posted to the WPF dispatcher, so callers on any thread can use it. It stays
    /// up for 5000 ms.
    /// </summary>
    public void Notify(string title, string text) => System.Windows.Application.Current.Dispatcher.BeginInvoke(
        () => _icon.ShowBalloonTip(5000, title, text, WF.ToolTipIcon.Info));

    public void SetActive(bool active)
        => _icon.Text = active ? "JaltaRen Remote — sesión activa" : "JaltaRen Remote";

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area.
        _icon.Visible = false;
        _icon.Dispose();
        _normal.Dispose();
    }
}
