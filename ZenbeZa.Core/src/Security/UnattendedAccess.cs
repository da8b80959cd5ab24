/*
 * Decides whether a controller may connect without anyone at the device. UnattendedConfig turns a
 * password into a PBKDF2 key with a random salt and stores it DPAPI-encrypted. It checks a base64
 * HMAC computed over the nonce and both session fingerprints, and applies an optional list of
 * allowed controller ids. Fingerprint extracts the SHA-256 certificate fingerprint from an SDP,
 * which supplies those fingerprint values. UnattendedGuard counts failures per controller and
 * reports lockouts that double each time. It only records and reports, so on its own it blocks no
 * Verify call.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenbeZa.Core.Security;

/// <summary>
/// Acceso desatendido: clave derivada de una contraseña (PBKDF2), guardada con DPAPI,
/// + prueba HMAC ligada al nonce y a ambas huellas de sesión.
/// </summary>
public sealed partial class UnattendedConfig
{
    /// <summary>
    /// A stored Key only matches a key derived again with these iterations, SHA-256, 32 bytes and
    /// the stored Salt.
    /// </summary>
    public const int Iterations = 100_000;
    public const int MinLength = 10;
    private const string Entropy = "ppr-desatendido-v1";

    public bool Enabled { get; init; }
    public byte[] Salt { get; init; } = [];
    public byte[] Key { get; init; } = [];
    public List<string> AllowedIds { get; init; } = [];

    /// <summary>
    /// Returns null when the password is acceptable, otherwise the message to show. Length is
    /// checked first, so a 6-character password such as abc123 reports the length rule even though
    /// it mixes letters and digits.
    /// </summary>
    public static string? PasswordProblem(string password) =>
        password.Length < MinLength
            ? $"Mínimo {MinLength} caracteres"
            : password.Any(char.IsLetter) && password.Any(char.IsDigit)
                ? null
                : "Debe tener letras y números";

    public static UnattendedConfig Create(string password, IEnumerable<string>? allowedIds = null)
    {
        if (PasswordProblem(password) is { } problem) throw new ArgumentException(problem);
        // A fresh 16-byte salt per config means the same password gives a different Key each time
        // Create runs.
        var salt = RandomNumberGenerator.GetBytes(16);
        return new UnattendedConfig
        {
            Enabled = true,
            Salt = salt,
            Key = DeriveKey(password, salt),
            AllowedIds = (allowedIds ?? []).Select(RemoteId.Normalize).Where(RemoteId.IsValid).Distinct().ToList(),
        };
    }

    public static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The three values are joined with newlines before hashing, so the proof is tied to this nonce
    /// and to both fingerprints. A changed fingerprint on either side gives a different MAC.
    /// </summary>
    public static byte[] Proof(byte[] key, string nonce, string fpHost, string fpController) =>
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{nonce}\n{fpHost}\n{fpController}"));

    public bool Verify(string nonce, string fpHost, string fpController, string macBase64)
    {
        // A default config, or one that failed to load, has Enabled false and an empty Key, so it
        // rejects every proof.
        if (!Enabled || Key.Length == 0) return false;
        byte[] got;
        // Undecodable base64 counts as a failed proof rather than an error.
        try { got = Convert.FromBase64String(macBase64); } catch { return false; }
        // The comparison runs in constant time, and a MAC of the wrong length also yields false.
        return CryptographicOperations.FixedTimeEquals(got, Proof(Key, nonce, fpHost, fpController));
    }

    /// <summary>
    /// An empty list means any controller is allowed. Otherwise the id is normalized the same way
    /// as the stored ids before the lookup.
    /// </summary>
    public bool Allows(string controllerId) =>
        AllowedIds.Count == 0 || AllowedIds.Contains(RemoteId.Normalize(controllerId));

    /// <summary>Huella SHA-256 de la línea a=fingerprint: de un SDP.</summary>
    public static string? Fingerprint(string sdp)
    {
        // The 95-character group matches a SHA-256 digest written as 32 hex pairs with 31 colons.
        // Only the first match is used, and it is upper-cased so comparisons ignore the SDP's
        // casing.
        var m = FingerprintRx().Match(sdp);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    [GeneratedRegex(@"a=fingerprint:sha-256\s+([0-9A-Fa-f:]{95})")]
    private static partial Regex FingerprintRx();

    [SupportedOSPlatform("windows")]
    public void Save(string path, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(
            new Stored(Enabled, Convert.ToBase64String(Salt), Convert.ToBase64String(Key), AllowedIds));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole JSON, including the derived key, is DPAPI-encrypted with the fixed entropy.
        File.WriteAllBytes(path, ProtectedData.Protect(raw, Encoding.UTF8.GetBytes(Entropy), scope));
    }

    [SupportedOSPlatform("windows")]
    public static UnattendedConfig Load(string path, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        // A missing file, a file that will not decrypt under this scope and entropy, or bad JSON
        // all give a disabled config instead of an exception.
        if (!File.Exists(path)) return new UnattendedConfig();
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(Entropy), scope);
            var s = JsonSerializer.Deserialize<Stored>(raw)!;
            return new UnattendedConfig
            {
                Enabled = s.Enabled,
                Salt = Convert.FromBase64String(s.Salt),
                Key = Convert.FromBase64String(s.Key),
                AllowedIds = s.AllowedIds ?? [],
            };
        }
        catch { return new UnattendedConfig(); }
    }

    private sealed record Stored(bool Enabled, string Salt, string Key, List<string> AllowedIds);
}

public sealed class UnattendedGuard(Func<DateTimeOffset>? clock = null)
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan BaseLock = TimeSpan.FromMinutes(15);
    public const int FailsToLock = 5;

    /// <summary>
    /// Time comes from the given delegate, or from UTC now when none is passed.
    /// </summary>
    private readonly Func<DateTimeOffset> _now = clock ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Every member locks this dictionary before reading or changing it or its entries.
    /// </summary>
    private readonly Dictionary<string, Entry> _byController = new();

    public DateTimeOffset? LockedUntil(string controllerId)
    {
        // Returns the lock end only while it is still in the future. An expired lock or an unknown
        // controller gives null.
        lock (_byController)
            return _byController.TryGetValue(controllerId, out var e) && e.LockedUntil > _now()
                ? e.LockedUntil : null;
    }

    /// <summary>Registra un fallo; devuelve el bloqueo activo si se alcanza el umbral.</summary>
    public DateTimeOffset? Fail(string controllerId)
    {
        lock (_byController)
        {
            var now = _now();
            if (!_byController.TryGetValue(controllerId, out var e)) _byController[controllerId] = e = new Entry();
            // Old failures are pruned before counting, so five failures spread over more than ten
            // minutes never lock.
            e.Fails.RemoveAll(t => now - t > Window);
            e.Fails.Add(now);
            if (e.Fails.Count < FailsToLock) return null;
            e.Fails.Clear();
            // Locks is read and then incremented, so the first lock lasts 15 minutes, the second
            // 30 and the third 60. Fails is cleared, so counting starts again after each lock.
            e.LockedUntil = now + BaseLock * Math.Pow(2, e.Locks++);
            return e.LockedUntil;
        }
    }

    public void Success(string controllerId)
    {
        // Clears the failure count but keeps Locks and any active LockedUntil, so later lockouts
        // stay long.
        lock (_byController)
            if (_byController.TryGetValue(controllerId, out var e))
                e.Fails.Clear();
    }

    private sealed class Entry
    {
        public List<DateTimeOffset> Fails = new();
        public DateTimeOffset LockedUntil;
        public int Locks;
    }
}
