/*
 * Keeps one P-256 ECDSA key per device on disk, encrypted with DPAPI, together with the remote id
 * and server it was registered with. LoadOrCreate either decrypts an existing file or creates and
 * saves a fresh key that is not yet registered. EnsureRegisteredAsync then posts the public key
 * with a signed proof and stores the id the server returns. Sign and SignAuth produce the base64
 * signatures used elsewhere, and each change of id or server is written back through Save.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;
using System.Text.Json;

namespace ZenbeZa.Core.Identity;

/// <summary>
/// Identidad local. La clave privada nunca sale del equipo.
/// Formato: JSON { Key (PKCS#8 cifrado con DPAPI), RemoteId, Server }
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceIdentity : IDisposable
{
    /// <summary>
    /// _path and _scope are kept so that Save writes back to the same file under the same DPAPI
    /// scope that LoadOrCreate used.
    /// </summary>
    private readonly string _path;
    private readonly DataProtectionScope _scope;
    private readonly ECDsa _key;

    /// <summary>
    /// Base64 of the SubjectPublicKeyInfo export, computed once in the constructor. It is both the
    /// key sent at registration and the text signed as the registration proof.
    /// </summary>
    public string PublicKeySpkiB64 { get; }
    public string? RemoteId { get; private set; }
    public string? Server { get; private set; }

    // Entropía NO secreta pero no trivial: evita que cualquier proceso con DPAPI de usuario
    // pueda descifrar la identidad sin pasar por este módulo.
    private static readonly byte[] Entropy = "ZenbeZa.identity.v1"u8.ToArray();

    private DeviceIdentity(string path, DataProtectionScope scope, ECDsa key, string? remoteId, string? server)
    {
        _path = path;
        _scope = scope;
        _key = key;
        RemoteId = remoteId;
        Server = server;
        PublicKeySpkiB64 = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// An existing file must hold valid JSON and a key that decrypts under the same scope and
    /// entropy, otherwise this throws. Only a missing file leads to a new key.
    /// </summary>
    public static DeviceIdentity LoadOrCreate(string path,
        DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        if (File.Exists(path))
        {
            var json = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path))
                       ?? throw new InvalidDataException("Identidad dañada");
            var pkcs8 = ProtectedData.Unprotect(Convert.FromBase64String(json.Key), Entropy, scope);
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            // The plaintext PKCS#8 bytes are wiped as soon as the key object has imported them.
            CryptographicOperations.ZeroMemory(pkcs8);
            return new DeviceIdentity(path, scope, key, json.RemoteId, json.Server);
        }

        // A new identity has no RemoteId or Server, so the first EnsureRegisteredAsync call always
        // registers. Saving here keeps the key stable across restarts even before registration.
        var fresh = new DeviceIdentity(path, scope, ECDsa.Create(ECCurve.NamedCurves.nistP256), null, null);
        fresh.Save();
        return fresh;
    }

    public string Sign(string message) =>
        Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256));

    /// <summary>Firma el desafío de autenticación: ata nonce + remoteId.</summary>
    public string SignAuth(string nonceB64, string remoteId) =>
        Sign($"ppr-auth-v1\n{nonceB64}\n{remoteId}");

    /// <summary>Registro inicial, y de nuevo si cambió el servidor: se envía la clave pública
    /// junto con una prueba de tenencia firmada con la propia clave.</summary>
    public async Task<string> EnsureRegisteredAsync(HttpClient http, Uri server, DeviceInfo info,
        CancellationToken ct = default)
    {
        // Only scheme, host and port are compared, so another path on the same server keeps the
        // stored id, while a new host or port registers again.
        var serverKey = server.GetLeftPart(UriPartial.Authority);
        if (RemoteId is not null && Server == serverKey) return RemoteId;

        // The absolute path replaces any path in server. The proof signs the public key under its
        // own prefix, distinct from the SignAuth prefix, so a registration signature cannot serve
        // as an auth signature or the reverse.
        var res = await http.PostAsJsonAsync(new Uri(server, "/api/v1/devices/register"), new
        {
            platform = "windows",
            info.Name,
            info.OsVersion,
            info.AppVersion,
            publicKey = PublicKeySpkiB64,
            proof = Sign("ppr-register-v1\n" + PublicKeySpkiB64),
        }, ct);
        if (!res.IsSuccessStatusCode)
        {
            var detail = await res.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Registro rechazado ({(int)res.StatusCode}): {detail}");
        }
        var body = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        var remoteId = body.GetProperty("remoteId").GetString();
        // A missing remoteId property throws from GetProperty, and a value that
        // RemoteIdFormat.IsValid refuses throws here, in both cases before anything is stored.
        if (!RemoteIdFormat.IsValid(remoteId)) throw new InvalidDataException("ID inválido del servidor: " + remoteId);

        RemoteId = remoteId;
        Server = serverKey;
        // Persisting here means later calls for the same server return at the early check without
        // contacting it.
        Save();
        return remoteId!;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var pkcs8 = _key.ExportPkcs8PrivateKey();
        var json = new StoredIdentity(
            Convert.ToBase64String(ProtectedData.Protect(pkcs8, Entropy, _scope)),
            RemoteId, Server);
        // The plaintext export is zeroed once DPAPI has produced the encrypted copy.
        CryptographicOperations.ZeroMemory(pkcs8);
        // Writing a temporary file first and then renaming it over the target means the existing
        // identity is replaced only after the new JSON is fully written.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(json));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// Disposes the ECDSA key, which Sign, SignAuth and Save all need.
    /// </summary>
    public void Dispose() => _key.Dispose();

    private sealed record StoredIdentity(string Key, string? RemoteId, string? Server);
}
