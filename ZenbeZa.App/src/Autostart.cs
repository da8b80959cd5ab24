using System.IO;
using Microsoft.Win32;
using ZenbeZa.Agent;

namespace ZenbeZa.App;

/// <summary>Arranque con Windows: la rutina sólo existe si está activada;
/// si el usuario la desactiva desde la propia app, queda una marca para no volver a activarla.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "JaltaRen Remote";
    private static string OffMarker => Path.Combine(AgentPaths.DataDir, "inicio.desactivado");

    /// <summary>
    /// Quoted so a path with spaces stays one argument; --background starts it hidden in the tray.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\" --background";

    private static bool Has(RegistryKey root)
    {
        using var key = root.OpenSubKey(RunKey);
        var value = key?.GetValue(Name) as string;
        return value != null && value.Length > 0;
    }

    /// <summary>
    /// Either hive counts: the installer may have written the machine-wide entry.
    /// </summary>
    public static bool IsEnabled => Has(Registry.LocalMachine) || Has(Registry.CurrentUser);

    /// <summary>Primera ejecución: arrancar siempre con Windows.</summary>
    public static void EnsureDefault()
    {
        // The marker left by a manual switch-off stops the default from coming back; any failure
        // is ignored so startup is never blocked.
        try { if (!IsEnabled && !File.Exists(OffMarker)) Set(true); } catch { }
    }

    /// <summary>Cambia el arranque con Windows. Devuelve null si salió bien o el motivo.
    /// Lo que el instalador activó para todos los usuarios (HKLM) no se quita desde la
    /// aplicación de un usuario sin permisos de administrador.</summary>
    public static string? Set(bool on)
    {
        try
        {
            // The data folder must exist before the off marker is written.
            Directory.CreateDirectory(AgentPaths.DataDir);
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(Name, Command);
                else key.DeleteValue(Name, false);
            }
            if (on)
            {
                if (File.Exists(OffMarker)) File.Delete(OffMarker);
                return null;
            }
            // Written before the HKLM attempt, so the choice is remembered even when removing that
            // entry fails.
            File.WriteAllText(OffMarker, "1");
            if (Has(Registry.LocalMachine))
            {
                try
                {
                    // Needs write access to HKLM, which usually takes administrator rights; a
                    // refusal becomes the message below.
                    using var key = Registry.LocalMachine.OpenSubKey(RunKey, true);
                    key?.DeleteValue(Name, false);
                }
                catch
                {
                    return "El inicio automático lo activó el instalador para todos los usuarios: para quitarlo, abra la app como administrador o reinstale sin esa opción.";
                }
            }
            return null;
        }
        catch (Exception ex) { return "No se pudo cambiar el inicio con Windows: " + ex.Message; }
    }
}
