using System.IO;
using ZenbeZa.Agent;

namespace ZenbeZa.App;

/// <summary>Código de activación: el guardado por el usuario en su carpeta de datos
/// o el que dejó el instalador junto al programa, si es más reciente.</summary>
internal static class LicenseCode
{
    private static string UserFile => Path.Combine(AgentPaths.DataDir, "licencia.txt");
    private static string InstallerFile => Path.Combine(AppContext.BaseDirectory, "activacion.txt");

    /// <summary>Deja el código en la forma PPR-XXXX-XXXX, o null si no lo es.</summary>
    public static string? Normalize(string? v)
    {
        // Example: "ppr 1234-abcd" becomes "PPR1234ABCD", then "1234ABCD", then "PPR-1234-ABCD".
        var code = new string((v ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // The prefix is optional; eight characters must remain either way.
        if (code.StartsWith("PPR")) code = code.Substring(3);
        if (code.Length != 8) return null;
        return "PPR-" + code.Substring(0, 4) + "-" + code.Substring(4);
    }

    public static string? Load()
    {
        var user = ReadCode(UserFile);
        var installer = ReadCode(InstallerFile);
        // A newer installer file replaces the user's code and is copied into the user file, so the
        // next load goes through the user file.
        if (installer != null && installer != user)
        {
            if (user == null || File.GetLastWriteTimeUtc(InstallerFile) > File.GetLastWriteTimeUtc(UserFile))
            {
                Save(installer);
                return installer;
            }
        }
        return user;
    }

    public static void Save(string code)
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.DataDir);
            // Failures are swallowed: the code is still applied for this session but is not kept.
            File.WriteAllText(UserFile, code);
        }
        catch { }
    }

    internal static string? ReadCode(string file)
    {
        // A file that is missing, unreadable or malformed counts as no code.
        try { return File.Exists(file) ? Normalize(File.ReadAllText(file)) : null; }
        catch { return null; }
    }
}
