/*
 * Unit tests for the core pieces that need no network: remote IDs, the unattended-password config
 * and lockout guard, file name cleaning, H.264 packetizing, the retransmit buffer, the rate
 * controller and the device key. Code that depends on time gets a clock delegate over a local
 * variable, so a test moves time by assigning to that variable instead of sleeping. TempDir also
 * supplies scratch directories to the other test files.
 */
using System.Security.Cryptography;
using ZenbeZa.Core;
using ZenbeZa.Core.Files;
using ZenbeZa.Core.Identity;
using ZenbeZa.Core.Security;
using ZenbeZa.Core.Streaming;

namespace ZenbeZa.Tests;

public class CoreTests
{
    /// <summary>
    /// A dashless GUID in the name keeps parallel tests apart, and nothing here deletes the
    /// directory afterwards.
    /// </summary>
    internal static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "zbz-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void RemoteId_check_digit_separators_and_format()
    {
        Assert.Equal(3, RemoteId.LuhnCheckDigit("7992739871"));
        var id = RemoteId.Generate();
        Assert.True(RemoteId.IsValid(id));
        var spaced = RemoteId.Format(id);
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", spaced);
        Assert.True(RemoteId.IsValid(spaced.Replace(' ', '-')));
        // Index 8 is the check digit after eight body digits. Raising it by one modulo 10 (9
        // becomes 0) must make the ID invalid.
        var badDigit = id[..8] + (char)('0' + (id[8] - '0' + 1) % 10);
        Assert.False(RemoteId.IsValid(badDigit));
        // A leading 0 is refused even when the check digit is correct.
        var zeroBody = "0" + id[1..8];
        Assert.False(RemoteId.IsValid(zeroBody + RemoteId.LuhnCheckDigit(zeroBody)));
        Assert.Equal("12345", RemoteId.Format("123-45"));
    }

    [Fact]
    public void Unattended_password_rule_proof_and_allow_list()
    {
        // Four characters, or ten letters without a digit, give a problem message. Ten characters
        // with a digit give null.
        Assert.NotNull(UnattendedConfig.PasswordProblem("abc1"));
        Assert.NotNull(UnattendedConfig.PasswordProblem("abcdefghij"));
        Assert.Null(UnattendedConfig.PasswordProblem("abcdefghi1"));
        Assert.Throws<ArgumentException>(() => UnattendedConfig.Create("corta1"));

        var allowed = RemoteId.Generate();
        // Create stores the spaced ID in plain form and drops the invalid 123.
        var cfg = UnattendedConfig.Create("abcdefghi1", [RemoteId.Format(allowed), "123"]);
        Assert.Equal([allowed], cfg.AllowedIds);
        Assert.True(cfg.Allows(allowed));
        Assert.False(cfg.Allows(RemoteId.Generate()));
        // An empty allow-list admits any ID.
        Assert.True(UnattendedConfig.Create("abcdefghi1").Allows(RemoteId.Generate()));

        // Verify rejects another nonce, the two strings swapped, non-base64 text (returning false
        // rather than throwing), another password and a config that was never created.
        var mac = Convert.ToBase64String(UnattendedConfig.Proof(UnattendedConfig.DeriveKey("abcdefghi1", cfg.Salt), "n1", "HOST", "VIEW"));
        Assert.True(cfg.Verify("n1", "HOST", "VIEW", mac));
        Assert.False(cfg.Verify("n2", "HOST", "VIEW", mac));
        Assert.False(cfg.Verify("n1", "VIEW", "HOST", mac));
        Assert.False(cfg.Verify("n1", "HOST", "VIEW", "no es base64"));
        var wrong = Convert.ToBase64String(UnattendedConfig.Proof(UnattendedConfig.DeriveKey("otraclave12", cfg.Salt), "n1", "HOST", "VIEW"));
        Assert.False(cfg.Verify("n1", "HOST", "VIEW", wrong));
        Assert.False(new UnattendedConfig().Verify("n1", "HOST", "VIEW", mac));
    }

    [Fact]
    public void Unattended_save_load_and_damaged_files()
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "sub", "desatendido.bin");
        var cfg = UnattendedConfig.Create("abcdefghi1", [RemoteId.Generate()]);
        cfg.Save(path);
        var back = UnattendedConfig.Load(path);
        Assert.True(back.Enabled);
        Assert.Equal(cfg.Key, back.Key);
        Assert.Equal(cfg.Salt, back.Salt);
        Assert.Equal(cfg.AllowedIds, back.AllowedIds);

        // A missing file, or one with a bit flipped in its last byte, loads as disabled instead of
        // throwing.
        Assert.False(UnattendedConfig.Load(Path.Combine(dir, "none.bin")).Enabled);
        var raw = File.ReadAllBytes(path);
        raw[^1] ^= 1;
        File.WriteAllBytes(path, raw);
        Assert.False(UnattendedConfig.Load(path).Enabled);
    }

    [Fact]
    public void Guard_locks_on_fifth_fail_doubles_and_success_clears_fails_only()
    {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var g = new UnattendedGuard(() => now);
        // Fails older than the window don't count.
        for (int i = 0; i < 4; i++) Assert.Null(g.Fail("a"));
        // Past the window the first four failures expire, so four more still don't lock.
        now += UnattendedGuard.Window + TimeSpan.FromSeconds(1);
        for (int i = 0; i < 4; i++) Assert.Null(g.Fail("a"));
        g.Success("a");
        for (int i = 0; i < 4; i++) Assert.Null(g.Fail("a"));
        // Success reset the count, so only this fifth failure locks, for 15 minutes. Fail returns
        // the time the lock ends.
        Assert.Equal(now + TimeSpan.FromMinutes(15), g.Fail("a"));
        Assert.Equal(now + TimeSpan.FromMinutes(15), g.LockedUntil("a"));
        Assert.Null(g.LockedUntil("b"));
        // Success leaves an active lock in place.
        g.Success("a");
        Assert.NotNull(g.LockedUntil("a"));
        now += TimeSpan.FromMinutes(16);
        Assert.Null(g.LockedUntil("a"));
        for (int i = 0; i < 4; i++) g.Fail("a");
        // The next lock doubles to 30 minutes.
        Assert.Equal(now + TimeSpan.FromMinutes(30), g.Fail("a"));
    }

    [Fact]
    public void SafeName_keeps_last_segment_and_avoids_reserved_names()
    {
        Assert.Equal("x.txt", FileTransfer.SafeName(@"..\..\x.txt"));
        Assert.Equal("passwd", FileTransfer.SafeName("../../etc/passwd"));
        Assert.Equal("nombre", FileTransfer.SafeName("nombre. "));
        Assert.Equal("archivo_NUL.txt", FileTransfer.SafeName("NUL.txt"));
        Assert.Equal("archivo_", FileTransfer.SafeName(null));
        // A 304-character name becomes 171 characters with .pdf kept, so the stem is cut and the
        // extension is not.
        var longName = FileTransfer.SafeName(new string('a', 300) + ".pdf");
        Assert.Equal(171, longName.Length);
        Assert.EndsWith("a.pdf", longName);
    }

    [Fact]
    public void SplitAnnexB_handles_three_and_four_byte_start_codes()
    {
        // The pairs are (offset, length) without the start codes. The start codes at 0 and 7 are
        // four bytes long and the one at 13 is three.
        byte[] b = [0, 0, 0, 1, 0x67, 1, 2, 0, 0, 0, 1, 0x68, 3, 0, 0, 1, 0x65, 9];
        Assert.Equal([(4, 3), (11, 2), (16, 2)], H264Packetizer.SplitAnnexB(b));
        Assert.Empty(H264Packetizer.SplitAnnexB([1, 2, 3]));
    }

    [Fact]
    public void Packetizer_single_nals_and_fu_a_fragments()
    {
        // Starting at 65534 makes the sequence wrap to 0 on the next frame. Only a frame's last
        // packet sets Marker.
        var p = new H264Packetizer(65534);
        var small = p.Packetize([0, 0, 0, 1, 0x67, 1, 0, 0, 1, 0x68, 2], 90);
        Assert.Equal([(ushort)65534, (ushort)65535], small.Select(x => x.Seq));
        Assert.Equal([false, true], small.Select(x => x.Marker));
        Assert.Equal(new byte[] { 0x67, 1 }, small[0].Payload);

        // Byte 0 keeps the NRI bits 0x60 of header 0x65 with type 28. Byte 1 holds type 5 plus
        // 0x80 on the first fragment and 0x40 on the last. The header byte isn't repeated, so the
        // data totals 2999.
        var nal = Enumerable.Repeat((byte)7, 3000).ToArray();
        nal[0] = 0x65;
        var frags = p.Packetize([0, 0, 1, .. nal], 180);
        Assert.Equal(3, frags.Count);
        Assert.Equal((ushort)0, frags[0].Seq);
        Assert.All(frags, f => Assert.Equal(0x60 | 28, f.Payload[0]));
        Assert.Equal([0x85, 0x05, 0x45], frags.Select(f => (int)f.Payload[1]));
        Assert.Equal([false, false, true], frags.Select(f => f.Marker));
        Assert.Equal(2999, frags.Sum(f => f.Payload.Length - 2));
        Assert.All(frags, f => Assert.True(f.Payload.Length <= H264Packetizer.MaxPayload));
    }

    [Fact]
    public void RetransmitBuffer_expands_nacks_skips_evicted_and_rate_limits()
    {
        // Each set bit i adds first+i+1: 0b101 gives 101 and 103, and 65535 with bit 0 wraps to 0.
        Assert.Equal([(ushort)100, (ushort)101, (ushort)103], RetransmitBuffer.Expand(100, 0b101));
        Assert.Equal([(ushort)65535, (ushort)0], RetransmitBuffer.Expand(65535, 1));
        // Adding 1 to 5 into four slots evicts 1. Packet 5, resent at 1000 ms, is withheld at 1020
        // and allowed again at 1060.
        var rb = new RetransmitBuffer(4);
        for (ushort s = 1; s <= 5; s++) rb.Add(new RtpVideoPacket(s, 0, false, [(byte)s]));
        Assert.Empty(rb.Take([1], 1000));
        Assert.Single(rb.Take([5], 1000));
        Assert.Empty(rb.Take([5], 1020));
        Assert.Single(rb.Take([5], 1060));
    }

    [Fact]
    public void RateController_backs_off_on_loss_and_probes_up_when_clear()
    {
        long now = 0;
        // A clear tick gives 2000×1.08 = 2160. After loss it drops by ×0.6 to 1296, then one tick
        // holds. Queueing delay then gives 1296×0.8 = 1036.
        var rc = new RateController(5000, 2000, () => now);
        now = 1000;
        Assert.True(rc.Tick());
        Assert.Equal(2160, rc.TargetKbps);
        rc.OnReceiverReport(200);
        now = 2000;
        Assert.True(rc.Tick());
        Assert.Equal((int)(2160 * 0.6), rc.TargetKbps);
        rc.OnReceiverReport(0); rc.OnReceiverReport(0);
        now = 3000;
        Assert.False(rc.Tick()); // held after a backoff
        // Queueing delay over half the base RTT backs off too.
        rc.OnRtt(400); rc.OnRtt(800);
        now = 6000;
        rc.Tick();
        Assert.Equal((int)(1296 * 0.8), rc.TargetKbps);
    }

    [Fact]
    public void RecommendedScale_has_a_deadband_and_rtt_comes_from_the_report()
    {
        // With the target at 1000 kbps, the second argument sets each ratio: 1000/4000 = 0.25 and
        // 1000/3000 ≈ 0.33.
        var rc = new RateController(5000, 1000);
        Assert.Equal(0.75, rc.RecommendedScale(1.0, 4000));   // ratio 0.25
        Assert.Equal(0.75, rc.RecommendedScale(0.75, 4000));  // stays between 0.15 and 0.5
        Assert.Equal(1.0, rc.RecommendedScale(1.0, 3000));    // ratio 0.33

        Assert.Null(RateController.RttFromReport(0, 0, DateTime.UtcNow));
        var t = DateTime.UtcNow;
        // The middle 32 bits of the 64-bit NTP time form the 16.16 compact value. The report was
        // sent 0.25 s before t and held for 0.1 s, so RTT ≈ 250 − 100 = 150 ms.
        var ntp = (ulong)((t - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10_000_000.0 * 4_294_967_296.0);
        var mid = (uint)(ntp >> 16);
        var rtt = RateController.RttFromReport(mid - 65536 / 4, 65536 / 10, t);
        Assert.InRange(rtt!.Value, 148, 151);
    }

    [Fact]
    public void DeviceIdentity_is_created_then_loaded_with_the_same_key()
    {
        // The second LoadOrCreate reads the key the first one wrote, and RemoteId stays null until
        // registration. Sign's base64 output verifies with the SPKI key over the UTF-8 bytes with
        // SHA-256.
        var path = Path.Combine(TempDir(), "equipo.identity");
        string pub;
        using (var a = DeviceIdentity.LoadOrCreate(path)) pub = a.PublicKeySpkiB64;
        using var b = DeviceIdentity.LoadOrCreate(path);
        Assert.Equal(pub, b.PublicKeySpkiB64);
        Assert.Null(b.RemoteId);
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub), out _);
        Assert.True(ec.VerifyData("hola"u8, Convert.FromBase64String(b.Sign("hola")), HashAlgorithmName.SHA256));
    }
}
