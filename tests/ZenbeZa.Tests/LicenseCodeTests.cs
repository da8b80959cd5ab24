/*
 * Tests the license code helpers. Normalize turns loose spellings into one canonical form or null.
 * Load chooses between a user file in the agent data directory and an installer file beside the
 * binaries. The load test writes to those real locations, so it saves the user's file first and
 * restores or deletes it in finally.
 */
using ZenbeZa.Agent;
using ZenbeZa.App;

namespace ZenbeZa.Tests;

/// <summary>LicenseCode.cs is compiled here as a link: the app itself is net10.0-windows.</summary>
public class LicenseCodeTests
{
    [Fact]
    public void Normalize_accepts_spellings_and_refuses_a_wrong_length()
    {
        // Case, spaces, dashes and a trailing newline are ignored, and a missing PPR prefix is
        // added. One character too few or too many gives null.
        Assert.Equal("PPR-1234-ABCD", LicenseCode.Normalize("ppr 1234-abcd"));
        Assert.Equal("PPR-1234-ABCD", LicenseCode.Normalize(" 1234abcd\n"));
        Assert.Null(LicenseCode.Normalize("PPR-1234-ABC"));
        Assert.Null(LicenseCode.Normalize("PPR-1234-ABCDE"));
        Assert.Null(LicenseCode.Normalize(null));
    }

    [Fact]
    public void Load_prefers_the_newer_of_installer_and_user_file()
    {
        var user = Path.Combine(AgentPaths.DataDir, "licencia.txt");
        var installer = Path.Combine(AppContext.BaseDirectory, "activacion.txt");
        var keep = File.Exists(user) ? File.ReadAllText(user) : null;
        try
        {
            Directory.CreateDirectory(AgentPaths.DataDir);
            File.WriteAllText(user, "PPR-AAAA-1111");
            File.WriteAllText(installer, "ppr bbbb 2222");
            // Backdating the user file makes the installer file newer, so Load takes the installer
            // code and copies it over the user file.
            File.SetLastWriteTimeUtc(user, DateTime.UtcNow.AddHours(-1));
            Assert.Equal("PPR-BBBB-2222", LicenseCode.Load());
            Assert.Equal("PPR-BBBB-2222", File.ReadAllText(user)); // copied for the next load

            File.WriteAllText(user, "PPR-CCCC-3333");
            File.SetLastWriteTimeUtc(installer, DateTime.UtcNow.AddHours(-1));
            Assert.Equal("PPR-CCCC-3333", LicenseCode.Load());

            File.Delete(user);
            Assert.Equal("PPR-BBBB-2222", LicenseCode.Load());
        }
        finally
        {
            File.Delete(installer);
            if (keep is null) File.Delete(user); else File.WriteAllText(user, keep);
        }
    }
}
