/*
 * Sends and receives files between two peers over two channels. A JSON control channel carries
 * offer, accept, reject, done, ok, bad and cancel messages, and a bulk link carries encrypted data
 * frames. The sender makes a random AES-GCM key and a 32-hex-character fid, offers both, waits for
 * acceptance, then streams chunks framed as offset, ciphertext and tag, sends the plaintext
 * SHA-256 and waits for a verdict. The receiver decrypts frames in order into a ".part" file,
 * compares the hash and renames it. Three dictionaries keyed by lowercase fid hold sends, receives
 * and pending offers; OnText routes control messages to them by completing task sources or
 * cancelling tokens.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeZa.Core.Files;

/// <summary>Envío de archivos por el canal de control + canal binario.</summary>
public sealed class FileTransfer : IDisposable
{
  public const int ChunkSize = 64 * 1024;
  /// <summary>
  /// Each frame is an 8-byte big-endian offset, the ciphertext and this 16-byte tag, so a full 64
  /// KiB chunk becomes 65,560 bytes.
  /// </summary>
  private const int TagSize = 16;

  private readonly IFileWire _wire;
  private readonly IBulkTransport? _bulk;
  private readonly string _downloadDir;

  private readonly ConcurrentDictionary<string, Outgoing> _out = new();
  private readonly ConcurrentDictionary<string, Incoming> _in = new();
  /// <summary>
  /// Offers received but not yet decided; removing an entry claims it, so accept, reject and cancel
  /// act on an offer at most once.
  /// </summary>
  private readonly ConcurrentDictionary<string, IncomingFile> _offers = new();

  public event Action<IncomingFile>? Offered;       // la app decide si acepta
  public event Action<TransferProgress>? Progress;  // UI

  /// <summary>
  /// Without a bulk transport SendAsync throws and incoming offers are rejected with reason
  /// "policy".
  /// </summary>
  public bool Available => _bulk is not null;

  public FileTransfer(IFileWire wire, IBulkTransport? bulk, string downloadDir)
  {
    _wire = wire;
    _bulk = bulk;
    _downloadDir = downloadDir;
  }

  public static string DefaultDownloadDir() => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "JaltaRen Remote");

  /// <summary>
  /// Apart from a missing transport or file, rejection, cancellation, timeouts and I/O errors come
  /// back as a final TransferProgress instead of being thrown.
  /// </summary>
  public async Task<TransferProgress> SendAsync(string path, CancellationToken ct = default)
  {
    if (_bulk is null)
    {
      throw new InvalidOperationException("Transferencia de archivos no disponible en este modo");
    }
    var fi = new FileInfo(path);
    if (!fi.Exists)
    {
      throw new FileNotFoundException("No existe el archivo", path);
    }

    var o = new Outgoing(NewFid(), fi.Name, fi.Length);
    // Registered before the offer goes out so OnText can find it when the answer arrives.
    _out[o.Fid] = o;
    using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, o.Cancelled.Token);
    var offset = 0L;
    try
    {
      Report(o, 0, TransferState.Waiting);
      var key = RandomNumberGenerator.GetBytes(32);
      Send(new JsonObject
      {
        ["t"] = "file.offer", ["fid"] = o.Fid, ["name"] = o.Name,
        ["size"] = o.Size, ["key"] = Convert.ToBase64String(key),
      });
      // Answer is "accept", a reject reason such as "no_space" (default "user"), or "cancel";
      // "no_space" ends as Failed with that text as the error.
      var answer = await o.Answer.Task.WaitAsync(linked.Token);
      if (answer != "accept")
      {
        return Report(o, 0, answer == "cancel" ? TransferState.Cancelled : TransferState.Failed, answer);
      }
      // The receiver starts opening its side before it sends file.accept; this side opens only
      // after that message.
      await using IBulkLink link = await _bulk.OpenAsync(o.Fid, sending: true, linked.Token);
      using var aes = new AesGcm(key, TagSize);
      // The 16 bytes behind the fid are the associated data, tying every frame to this transfer.
      var aad = Convert.FromHexString(o.Fid);
      using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
      var buf = new byte[ChunkSize];
      // Bytes 0-3 stay zero and bytes 4-11 hold the chunk offset, e.g. offset 65536 gives 00 00 00
      // 00 00 01 00 00; offsets rise with every chunk, so no nonce repeats under one key.
      var nonce = new byte[12];
      var lastReport = 0L;
      Report(o, 0, TransferState.Running);
      while (offset < o.Size)
      {
        var n = await fs.ReadAsync(buf, linked.Token);
        if (n <= 0)
        {
          break;
        }

        // The hash covers plaintext exactly as sent, which is what the receiver hashes after
        // decrypting.
        sha.AppendData(buf, 0, n);
        var frame = new byte[8 + n + TagSize];
        BinaryPrimitives.WriteInt64BigEndian(frame, offset);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), offset);
        aes.Encrypt(nonce, buf.AsSpan(0, n), frame.AsSpan(8, n), frame.AsSpan(8 + n, TagSize), aad);
        await link.SendAsync(frame, linked.Token);
        offset += n;
        // 4 << 20 is 4 MiB, so with full chunks progress is reported about every 64 frames.
        if (offset - lastReport >= 4 << 20)
        {
          lastReport = offset;
          Report(o, offset, TransferState.Running);
        }
      }

      var sha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
      Send(new JsonObject { ["t"] = "file.done", ["fid"] = o.Fid, ["sha256"] = sha256 });
      // Waits up to two minutes for file.ok or file.bad; running out raises TimeoutException,
      // reported as no answer from the other machine.
      var verdict = await o.Verdict.Task.WaitAsync(TimeSpan.FromMinutes(2), linked.Token);
      return verdict == "ok"
        ? Report(o, offset, TransferState.Done)
        : verdict == "cancel" ? Report(o, offset, TransferState.Cancelled)
        : Report(o, offset, TransferState.Failed, $"El receptor no pudo verificar el archivo ({verdict})");
    }
    catch (OperationCanceledException) when (linked.IsCancellationRequested)
    {
      // FailReason set means file.bad woke us through cancellation, so this is a failure and no
      // file.cancel is sent.
      if (o.FailReason is not null)
      {
        return Report(o, offset, TransferState.Failed, o.FailReason);
      }

      // Any other cancellation, local or from the peer, is announced to the peer and reported as
      // Cancelled.
      Send(new JsonObject { ["t"] = "file.cancel", ["fid"] = o.Fid });
      return Report(o, offset, TransferState.Cancelled);
    }
    catch (TimeoutException)
    {
      return Report(o, offset, TransferState.Failed, "Sin respuesta del otro equipo");
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // Unexpected errors tell the peer to cancel so it aborts and deletes its partial file.
      Send(new JsonObject { ["t"] = "file.cancel", ["fid"] = o.Fid });
      return Report(o, offset, TransferState.Failed, ex.Message);
    }
    finally
    {
      // Removing the entry in every case makes later control messages for this fid do nothing.
      _out.TryRemove(o.Fid, out _);
    }
  }

  public void Cancel(string fid)
  {
    // A fid is checked against all three roles: outgoing, active incoming and pending offer.
    if (_out.TryGetValue(fid, out var o))
    {
      o.Cancelled.Cancel();
      o.Answer.TrySetResult("cancel");
      o.Verdict.TrySetResult("cancel");
    }
    // Taking the entry out of _in first makes ReceiveLoop's own removal fail, so it neither
    // reports nor sends file.bad again.
    if (_in.TryRemove(fid, out var inc))
    {
      Send(new JsonObject { ["t"] = "file.cancel", ["fid"] = fid });
      inc.Abort();
      Progress?.Invoke(new TransferProgress(fid, inc.Name, TransferDirection.Receive, inc.Received, inc.Size, TransferState.Cancelled));
    }
    if (_offers.TryRemove(fid, out _))
    {
      RejectIncoming(fid, "user");
    }
  }

  // ----------------------------------------------------------- recepción

  internal void AcceptIncoming(IncomingFile f)
  {
    // Returns silently if the offer was already accepted, rejected or cancelled.
    if (!_offers.TryRemove(f.Fid, out _))
    {
      return;
    }
    Incoming? inc = null;
    try
    {
      Directory.CreateDirectory(_downloadDir);
      var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_downloadDir))!);
      // Requires the file size plus a 100 MiB margin: a 1,024 MiB file needs at least 1,124 MiB
      // free.
      if (drive.AvailableFreeSpace < f.Size + 100L * 1024 * 1024)
      {
        RejectIncoming(f.Fid, "no_space");
        Progress?.Invoke(new TransferProgress(f.Fid, f.Name, TransferDirection.Receive, 0, f.Size,
          TransferState.Failed, Error: "No hay espacio suficiente en el disco"));
        return;
      }
      // The constructor creates Target + ".part" with CreateNew and presizes it; UniquePath picks
      // a name free of both the file and its part.
      inc = new Incoming(f.Fid, f.Name, f.Size, f.Key, UniquePath(_downloadDir, f.Name));
      _in[f.Fid] = inc;
      // Opening starts before file.accept goes out and is awaited later in ReceiveLoop; _bulk is
      // non-null here because OnText rejects offers when it is null.
      Task<IBulkLink> link = _bulk!.OpenAsync(f.Fid, sending: false, inc.Cts.Token);
      Send(new JsonObject { ["t"] = "file.accept", ["fid"] = f.Fid });
      Progress?.Invoke(new TransferProgress(f.Fid, f.Name, TransferDirection.Receive, 0, f.Size, TransferState.Running, Target: inc.Target));
      // Receiving runs in the background and AcceptIncoming returns at once.
      _ = Task.Run(() => ReceiveLoop(inc, link));
    }
    catch (Exception ex)
    {
      if (inc is not null)
      {
        _in.TryRemove(f.Fid, out _);
        // Abort closes and deletes the part file just created.
        inc.Abort();
      }
      RejectIncoming(f.Fid, "error");
      Progress?.Invoke(new TransferProgress(f.Fid, f.Name, TransferDirection.Receive, 0, f.Size,
        TransferState.Failed, Error: ex.Message));
    }
  }

  private async Task ReceiveLoop(Incoming inc, Task<IBulkLink> linkTask)
  {
    string? error = null;
    try
    {
      // Exactly one of three endings happens: file.ok or file.bad after hashing, a quiet return on
      // cancellation, or the error path below.
      await using var link = await linkTask;
      while (inc.Received < inc.Size)
      {
        // A null frame means the link closed early.
        var frame = await link.ReceiveAsync(inc.Cts.Token)
          ?? throw new IOException("El canal se cerró antes de terminar");
        inc.Write(frame);
        if (inc.Received - inc.LastReport >= 4 << 20)
        {
          inc.LastReport = inc.Received;
          Progress?.Invoke(new TransferProgress(inc.Fid, inc.Name, TransferDirection.Receive, inc.Received, inc.Size, TransferState.Running, Target: inc.Target));
        }
      }
      // file.done may arrive before the last frame; the task source keeps the hash until read.
      // Waiting over two minutes throws TimeoutException and takes the error path with reason
      // "io".
      var expected = await inc.ExpectedSha.Task.WaitAsync(TimeSpan.FromMinutes(2), inc.Cts.Token);
      // Whoever removes the entry from _in owns the final report; failing here means Cancel or
      // file.cancel already did.
      if (!_in.TryRemove(inc.Fid, out _))
      {
        return; // se canceló mientras tanto
      }
      var (ok, final) = inc.Finish(expected);
      Send(new JsonObject { ["t"] = ok ? "file.ok" : "file.bad", ["fid"] = inc.Fid });
      Progress?.Invoke(new TransferProgress(inc.Fid, inc.Name, TransferDirection.Receive, inc.Received, inc.Size,
        ok ? TransferState.Done : TransferState.Failed, Target: final, Error: ok ? null : "El SHA-256 no coincide; se descartó el archivo"));
    }
    catch (OperationCanceledException)
    {
      // Cts is cancelled only in Abort, and the code that removed the entry reports the outcome.
      return;
    }
    catch (AuthenticationTagMismatchException)
    {
      error = "Datos alterados en el camino (falló el cifrado autenticado)";
    }
    catch (Exception ex)
    {
      error = ex.Message;
    }
    // The entry still being present means nobody else has reported, so this loop aborts and tells
    // the sender.
    if (_in.TryRemove(inc.Fid, out _))
    {
      inc.Abort();
      // "tamper" is picked from the message set in the tag-mismatch handler; the sender turns it
      // into its own text.
      Send(new JsonObject { ["t"] = "file.bad", ["fid"] = inc.Fid, ["reason"] = error.StartsWith("Datos alterados") ? "tamper" : "io" });
      Progress?.Invoke(new TransferProgress(inc.Fid, inc.Name, TransferDirection.Receive, inc.Received, inc.Size,
        TransferState.Failed, Error: error));
    }
  }

  internal void RejectIncoming(string fid, string reason)
  {
    // Also ends a pending offer; the reasons passed here are "policy", "user", "no_space" and
    // "error".
    _offers.TryRemove(fid, out _);
    Send(new JsonObject { ["t"] = "file.reject", ["fid"] = fid, ["reason"] = reason });
  }

  // -------------------------------------------------------- mensajes de control

  public void OnText(JsonElement m)
  {
    var fid = m.TryGetProperty("fid", out var fidProp) ? fidProp.GetString() ?? "" : "";
    // Only 32 hex characters pass, the form NewFid makes and FromHexString needs for the
    // associated data; anything else is ignored.
    if (fid.Length != 32 || !fid.All(Uri.IsHexDigit))
    {
      return;
    }
    // Lowercased to match keys made by NewFid.
    fid = fid.ToLowerInvariant();
    switch (m.GetProperty("t").GetString())
    {
      case "file.offer":
      {
        var size = m.GetProperty("size").GetInt64();
        byte[] key;
        try
        {
          key = Convert.FromBase64String(m.GetProperty("key").GetString() ?? "");
        }
        catch
        {
          return;
        }
        // A bad key, bad base64 or negative size drops the offer with no reply to the peer.
        if (size < 0 || key.Length != 32)
        {
          return;
        }
        // SafeName keeps only a final path segment, so the peer cannot choose the folder.
        var f = new IncomingFile(this, fid, SafeName(m.GetProperty("name").GetString()), size, key);
        // Stored before Offered runs, so an accept made inside the handler, or later, finds it.
        _offers[fid] = f;
        if (Offered is null || _bulk is null)
        {
          RejectIncoming(fid, "policy");
        }
        else
        {
          Offered(f);
        }

        break;
      }
      case "file.accept":
        if (_out.TryGetValue(fid, out var acc))
        {
          acc.Answer.TrySetResult("accept");
        }

        break;
      case "file.reject":
        if (_out.TryGetValue(fid, out var rej))
        {
          rej.Answer.TrySetResult(m.TryGetProperty("reason", out var r) ? r.GetString() ?? "user" : "user");
        }

        break;
      case "file.ok":
        if (_out.TryGetValue(fid, out var ok))
        {
          ok.Verdict.TrySetResult("ok");
        }

        break;
      case "file.bad":
        if (_out.TryGetValue(fid, out var bad))
        {
          // A "tamper" reason gets its own message; any other reason gets the generic one.
          bad.FailReason = m.TryGetProperty("reason", out var br) && br.GetString() == "tamper"
            ? "El receptor detectó datos alterados en el camino" : "El receptor no pudo verificar el archivo";
          // Whether the verdict or the cancellation wakes SendAsync, it reports a failure; the
          // cancellation handler reads FailReason.
          bad.Verdict.TrySetResult("sha256");
          bad.Cancelled.Cancel();
        }

        break;
      case "file.done":
        // Ignored for offers not yet accepted, since only _in is checked.
        if (_in.TryGetValue(fid, out var inDone))
        {
          inDone.ExpectedSha.TrySetResult(m.GetProperty("sha256").GetString() ?? "");
        }

        break;
      case "file.cancel":
        if (_out.TryGetValue(fid, out var outC))
        {
          outC.Cancelled.Cancel();
          outC.Answer.TrySetResult("cancel");
          outC.Verdict.TrySetResult("cancel");
        }
        if (_in.TryRemove(fid, out var inC))
        {
          inC.Abort();
          Progress?.Invoke(new TransferProgress(fid, inC.Name, TransferDirection.Receive, inC.Received, inC.Size, TransferState.Cancelled));
        }
        // The peer withdrew the offer before the app decided.
        if (_offers.TryRemove(fid, out var offer))
        {
          Progress?.Invoke(new TransferProgress(fid, offer.Name, TransferDirection.Receive, 0, offer.Size, TransferState.Cancelled));
        }
        break;
    }
  }

  // ----------------------------------------------------------------- util

  private TransferProgress Report(Outgoing o, long bytes, TransferState st, string? error = null)
  {
    // Returned as well as raised so SendAsync can return its final state.
    var p = new TransferProgress(o.Fid, o.Name, TransferDirection.Send, bytes, o.Size, st, Error: error);
    Progress?.Invoke(p);
    return p;
  }

  private void Send(JsonObject m)
  {
    // Messages are dropped silently when the wire is closed.
    if (_wire.IsOpen)
    {
      _wire.SendText(m.ToJsonString());
    }
  }

  private static string NewFid() =>
    Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

  /// <summary>Nombre seguro para Windows y ruta de Linux: sin separadores, sin
  /// caracteres prohibidos, sin nombres reservados (CON, NUL, …).</summary>
  public static string SafeName(string? raw)
  {
    // Backslashes become slashes and only the last segment survives, then spaces and trailing dots
    // go: "..\dir/report.pdf." becomes "report.pdf".
    var name = (raw ?? "").Replace('\\', '/').Split('/').Last().Trim().TrimEnd('.');
    foreach (var c in Path.GetInvalidFileNameChars())
    {
      name = name.Replace(c, '_');
    }
    if (name.Length > 180)
    {
      // 120 + 1 + 50 = 171 characters, keeping the end and so the extension.
      name = name[..120] + "…" + name[^50..];
    }
    var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
    string[] reserved = ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3"];
    if (name.Length == 0 || reserved.Contains(stem))
    {
      // "nul.txt" has stem NUL and becomes "archivo_nul.txt"; an empty name becomes "archivo_".
      name = "archivo_" + name;
    }
    return name;
  }

  private static string UniquePath(string dir, string name)
  {
    var path = Path.Combine(dir, name);
    var stem = Path.GetFileNameWithoutExtension(name);
    var ext = Path.GetExtension(name);
    // If "a.txt" or "a.txt.part" exists, tries "a (2).txt", then "a (3).txt", and so on.
    for (var n = 2; File.Exists(path) || File.Exists(path + ".part"); n++)
    {
      path = Path.Combine(dir, $"{stem} ({n}){ext}");
    }
    return path;
  }

  public void Dispose()
  {
    // Wakes every pending SendAsync as cancelled; each removes its own entry in its finally block.
    foreach (var o in _out.Values)
    {
      o.Cancelled.Cancel();
      o.Answer.TrySetResult("cancel");
      o.Verdict.TrySetResult("cancel");
    }
    foreach (var inc in _in.Values)
    {
      // Incoming parts are deleted without a Progress event; pending offers are left in place.
      inc.Abort();
    }
    _in.Clear();
  }

  private sealed class Outgoing(string fid, string name, long size)
  {
    public string Fid { get; } = fid;
    public string Name { get; } = name;
    public long Size { get; } = size;
    /// <summary>
    /// Continuations run asynchronously, so completing from OnText does not run SendAsync on the
    /// control-message thread.
    /// </summary>
    public TaskCompletionSource<string> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<string> Verdict { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CancellationTokenSource Cancelled { get; } = new();
    /// <summary>
    /// Written by OnText on file.bad before it cancels, and read in SendAsync's cancellation
    /// handler.
    /// </summary>
    public volatile string? FailReason;
  }

  /// <summary>
  /// Owns the part file, the running hash and the cipher; Finish or Abort releases them.
  /// </summary>
  private sealed class Incoming
  {
    public string Fid { get; }
    public string Name { get; }
    public long Size { get; }
    public string Target { get; }
    public long Received { get; private set; }
    public long LastReport { get; set; }
    public CancellationTokenSource Cts { get; } = new();
    public TaskCompletionSource<string> ExpectedSha { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly FileStream _fs;                       // escribe en <destino>.part
    private readonly IncrementalHash _sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly AesGcm _aes;
    private readonly byte[] _aad;
    private readonly byte[] _nonce = new byte[12];
    private byte[] _plain = new byte[ChunkSize];
    /// <summary>
    /// Zero until Abort runs; the interlocked swap lets only the first call clean up.
    /// </summary>
    private int _aborted;

    public Incoming(string fid, string name, long size, byte[] key, string target)
    {
      Fid = fid;
      Name = name;
      Size = size;
      Target = target;
      _aes = new AesGcm(key, TagSize);
      _aad = Convert.FromHexString(fid);
      _fs = new FileStream(target + ".part", FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
      if (size > 0)
      {
        // Reserva el espacio (puede quedar disperso: solo se llena lo que llega).
        _fs.SetLength(size);
      }
    }

    public void Write(byte[] frame)
    {
      // A frame shorter than 24 bytes cannot hold an offset and a tag.
      if (frame.Length < 8 + TagSize)
      {
        throw new IOException("Bloque inválido");
      }
      var offset = BinaryPrimitives.ReadInt64BigEndian(frame);
      var pLen = frame.Length - 8 - TagSize;
      // Frames must arrive strictly in order and never pass Size: with Received 65536, a frame at
      // offset 65536 carrying 65536 bytes moves Received to 131072.
      if (offset != Received || Received + pLen > Size)
      {
        throw new IOException("Datos fuera de orden o de más");
      }

      if (_plain.Length < pLen)
      {
        _plain = new byte[pLen];
      }

      BinaryPrimitives.WriteInt64BigEndian(_nonce.AsSpan(4), offset);
      // A wrong tag throws AuthenticationTagMismatchException before anything is written or
      // hashed.
      _aes.Decrypt(_nonce, frame.AsSpan(8, pLen), frame.AsSpan(8 + pLen, TagSize), _plain.AsSpan(0, pLen), _aad);
      _fs.Write(_plain, 0, pLen);
      _sha.AppendData(_plain, 0, pLen);
      Received += pLen;
    }

    /// <returns>(ok, ruta final)</returns>
    public (bool, string?) Finish(string expectedSha)
    {
      // Success needs every byte received and a matching hash, compared ignoring case; otherwise
      // the part file is deleted.
      var sha = Convert.ToHexString(_sha.GetHashAndReset()).ToLowerInvariant();
      var ok = Received == Size && string.Equals(sha, expectedSha, StringComparison.OrdinalIgnoreCase);
      _fs.Dispose();
      _sha.Dispose();
      _aes.Dispose();
      if (!ok)
      {
        TryDelete(Target + ".part");
        return (false, null);
      }
      // The part file takes its final name only after it passes.
      File.Move(Target + ".part", Target);
      return (true, Target);
    }

    public void Abort()
    {
      // Cancel, file.cancel, ReceiveLoop errors and Dispose may all reach this for the same
      // transfer.
      if (Interlocked.Exchange(ref _aborted, 1) == 1)
      {
        return;
      }

      // Cancelling first ends any pending ReceiveAsync or hash wait in ReceiveLoop.
      Cts.Cancel();
      // With the disk full, the flush on Dispose throws again; the part file still goes.
      try
      {
        _fs.Dispose();
      }
      catch (IOException)
      {
      }
      _sha.Dispose();
      _aes.Dispose();
      TryDelete(Target + ".part");
    }

    private static void TryDelete(string p)
    {
      try
      {
        // Errors are swallowed so cleanup continues.
        File.Delete(p);
      }
      catch
      {
      }
    }
  }
}
