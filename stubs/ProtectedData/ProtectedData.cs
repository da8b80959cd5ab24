// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into
// ZenbeZa.Core on non-Windows builds only, where the package throws. Windows builds use the
// package. It really encrypts: AES-GCM under a random 256-bit key per user (per machine for
// LocalMachine), kept in a file of that profile that only its owner can read; the optional
// entropy is bound as associated data. Output: 12-byte nonce, 16-byte tag, ciphertext.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize),
            result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    /// <summary>Throws a CryptographicException on a wrong entropy, key or altered data.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Datos protegidos inválidos");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var root = Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create);
        var path = Path.Combine(root, "zenbeza-dpapi", "key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                using var fs = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
                fs.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); } // otro proceso la creó
        }
    }
}
