using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace ZenbeZa.Core.Files;

/// <summary>Progress snapshot for a single file transfer.</summary>
public sealed record TransferProgress(
    string Fid,
    string Name,
    TransferDirection Direction,
    long Bytes,
    long Total,
    TransferState State,
    string? Target = null,
    string? Error = null);

/// <summary>An incoming file offer awaiting user decision. Accept or Reject.</summary>
public sealed class IncomingFile
{
    private readonly FileTransfer _owner;
    internal IncomingFile(FileTransfer owner, string fid, string name, long size, byte[] key)
    {
        _owner = owner; Fid = fid; Name = name; Size = size; Key = key;
    }
    /// <summary>
    /// Internal so the key stays hidden from public callers of the offer.
    /// </summary>
    internal byte[] Key { get; }
    public string Fid { get; }
    public string Name { get; }
    public long Size { get; }
    /// <summary>
    /// Hands the offer back to the FileTransfer that created it, so the key stays inside that
    /// instance.
    /// </summary>
    public void Accept() => _owner.AcceptIncoming(this);
    /// <summary>
    /// Rejects by Fid alone with the reason "user"; the key is not passed on.
    /// </summary>
    public void Reject() => _owner.RejectIncoming(Fid, "user");
}
