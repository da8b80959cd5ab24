namespace ZenbeZa.Core.Streaming;

/// <summary>One packetized unit. Large NAL units are split into FU-A fragments
/// that share a timestamp, so the marker bit is set on the final packet of the
/// access unit.</summary>
public readonly record struct RtpVideoPacket(ushort Seq, uint Timestamp, bool Marker, byte[] Payload);

/// <summary>Annex-B H.264 → RTP packets, RFC 6184. Keeps a monotonically
/// increasing sequence counter across calls (the wire needs one, and NACK
/// resends use the original values).</summary>
public sealed class H264Packetizer
{
    public const int MaxPayload = 1150; // < 1200 MTU minus SRTP/IP/UDP overhead

    private ushort _seq;
    public H264Packetizer(ushort firstSeq) { _seq = firstSeq; }

    public List<RtpVideoPacket> Packetize(byte[] annexB, uint timestamp)
    {
        var nalus = SplitAnnexB(annexB);
        var packets = new List<RtpVideoPacket>();
        for (var n = 0; n < nalus.Count; n++)
        {
            var (off, len) = nalus[n];
            var lastNal = n == nalus.Count - 1;
            if (len <= MaxPayload)
            {
                packets.Add(new RtpVideoPacket(_seq++, timestamp, lastNal, annexB.AsSpan(off, len).ToArray()));
            }
            else
            {
                // FU-A: FU indicator = NRI of the original header with Type=28,
                // FU header = S/E flags + original type.
                var header = annexB[off];
                // Keeps F and NRI bits (top three) of the original header and sets type 28 for
                // FU-A.
                byte fuIndicator = (byte)((header & 0xE0) | 28);
                byte nalType = (byte)(header & 0x1F);
                // Original NAL header byte is skipped; the receiver rebuilds it from indicator NRI
                // plus the type in the FU header.
                var pos = off + 1;
                var end = off + len;
                var first = true;
                while (pos < end)
                {
                    // Two bytes are reserved for FU indicator and FU header, so each fragment
                    // payload is at most MaxPayload bytes.
                    var chunk = Math.Min(MaxPayload - 2, end - pos);
                    var isLast = pos + chunk >= end;
                    var payload = new byte[chunk + 2];
                    payload[0] = fuIndicator;
                    payload[1] = (byte)((first ? 0x80 : 0) | (isLast ? 0x40 : 0) | nalType);
                    Buffer.BlockCopy(annexB, pos, payload, 2, chunk);
                    // Marker is set only on the final fragment of the final NAL, so one packet per
                    // access unit carries it.
                    packets.Add(new RtpVideoPacket(_seq++, timestamp, lastNal && isLast, payload));
                    pos += chunk;
                    first = false;
                }
            }
        }
        return packets;
    }

    /// <summary>Split `00 00 00 01` / `00 00 01` start-code framed data into
    /// (offset, length) pairs of raw NAL units (start code excluded).</summary>
    public static List<(int Offset, int Length)> SplitAnnexB(byte[] b)
    {
        var starts = new List<int>();
        for (var i = 0; i + 2 < b.Length; i++)
        {
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1)
            {
                starts.Add(i + 3);
                // Skips past the matched 00 00 01 so its bytes can't start another match.
                i += 2;
            }
        }
        // 4-byte start codes leave 1 trailing zero on the previous NAL
        var result = new List<(int, int)>();
        for (var i = 0; i < starts.Count; i++)
        {
            var start = starts[i];
            // Subtracting 3 drops the next three-byte start code; any zero before it is trimmed by
            // the loop below.
            var end = i + 1 < starts.Count ? starts[i + 1] - 3 : b.Length;
            while (end > start && b[end - 1] == 0) end--;
            // NALs that are empty after trimming are dropped, so input with no start code yields
            // an empty list.
            if (end > start) result.Add((start, end - start));
        }
        return result;
    }
}

/// <summary>Bounded ring of recently sent packets, indexed by seq modulo
/// capacity. Serves NACK retransmissions, rate-limited per packet.</summary>
public sealed class RetransmitBuffer
{
    private readonly int _capacity;
    private readonly RtpVideoPacket?[] _ring;
    private readonly Dictionary<ushort, long> _lastResent = new();

    public RetransmitBuffer(int capacity = 2048)
    {
        _capacity = capacity;
        _ring = new RtpVideoPacket?[_capacity];
    }

    public void Add(RtpVideoPacket p)
    {
        // Slot is seq modulo capacity, so a newer packet silently replaces one that is capacity
        // sequence numbers older.
        lock (_ring) _ring[p.Seq % _capacity] = p;
    }

    /// <summary>Expand a generic NACK FCI (pid + 16-bit mask) into seq numbers.</summary>
    public static IEnumerable<ushort> Expand(ushort pid, ushort blp)
    {
        yield return pid;
        for (var i = 0; i < 16; i++)
            if ((blp & (1 << i)) != 0) yield return (ushort)(pid + i + 1);
    }

    public List<RtpVideoPacket> Take(IEnumerable<ushort> seqs, long nowMs, int minGapMs = 50)
    {
        var res = new List<RtpVideoPacket>();
        lock (_ring)
        {
            foreach (var seq in seqs)
            {
                var slot = _ring[seq % _capacity];
                // A stored packet with a different seq means the slot was reused, so the requested
                // one is gone.
                if (slot is not { } p || p.Seq != seq) continue; // evicted/overwritten
                if (_lastResent.TryGetValue(seq, out var last) && nowMs - last < minGapMs) continue;
                _lastResent[seq] = nowMs;
                res.Add(p);
            }
            // Rate-limit history is dropped wholesale once it outgrows the ring, so a packet may
            // be resent sooner than minGapMs right after a clear.
            if (_lastResent.Count > _capacity) _lastResent.Clear();
        }
        return res;
    }
}

/// <summary>Loss/RTT-driven target bitrate. Slow probe-up while clear, quick
/// backoff on loss, and the caller asks <see cref="RecommendedScale"/> whether
/// to switch modes.</summary>
public sealed class RateController
{
    public const int MinKbps = 150;

    private readonly Func<long> _clockMs;
    private int _maxKbps;
    private double _targetKbps;
    private double _lossEwma;
    private double _lastCongestionKbps;
    private long _holdUntil;
    private long _lastTick;

    // --- RTT / delay deltas (RFC 3550 §6.4.1: DLSR echoes our SR) ---
    private int _rttLast = -1;
    private readonly Queue<(long T, int Rtt)> _rttWindow = new();  // ~30s, for the base minimum
    public int BaseRtt => _rttWindow.Count > 0 ? _rttWindow.Min(x => x.Rtt) : -1;
    public int QueueMs => _rttLast >= 0 && BaseRtt >= 0 ? _rttLast - BaseRtt : 0;

    public RateController(int maxKbps, int? startKbps = null, Func<long>? clockMs = null)
    {
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        _maxKbps = Math.Max(MinKbps, maxKbps);
        _targetKbps = Math.Clamp(startKbps ?? Math.Min(_maxKbps, 2500), MinKbps, _maxKbps);
        _lastTick = _clockMs();
    }

    public int TargetKbps => (int)_targetKbps;
    public int MaxKbps => _maxKbps;
    public double Loss => _lossEwma;

    public void SetMax(int maxKbps)
    {
        _maxKbps = Math.Max(MinKbps, maxKbps);
        _targetKbps = Math.Min(_targetKbps, _maxKbps);
    }

    /// <summary>
    /// Halves the old estimate each report; fractionLost is an 8-bit fraction, so 64 feeds 0.25.
    /// </summary>
    public void OnReceiverReport(byte fractionLost)
        => _lossEwma = _lossEwma * 0.5 + fractionLost / 256.0 * 0.5;

    /// <summary>Fed from RttFromReport. Drops senseless values
    /// (clock jumps, stale LSR) outright.</summary>
    public void OnRtt(int rttMs)
    {
        if (rttMs < 0 || rttMs > 10_000) return;
        var now = _clockMs();
        _rttLast = rttMs;
        _rttWindow.Enqueue((now, rttMs));
        while (_rttWindow.Count > 0 && now - _rttWindow.Peek().T > 30_000) _rttWindow.Dequeue();
    }

    public void OnFeedbackLost()
    {
        var now = _clockMs();
        // Repeated feedback loss within the hold window halves the target only once.
        if (now < _holdUntil) return;
        _lastCongestionKbps = Math.Max(_lastCongestionKbps, _targetKbps);
        _targetKbps = Math.Max(MinKbps, _targetKbps * 0.5);
        _holdUntil = now + 2500;
    }

    /// <summary>Advance the model; returns true when the target changed enough
    /// to matter (≥1 kbps), so the caller can push a RateUpdate.</summary>
    public bool Tick()
    {
        var now = _clockMs();
        // Clamping dt keeps a stalled or rapid caller from jumping or freezing the growth
        // exponent.
        var dt = Math.Clamp((now - _lastTick) / 1000.0, 0.1, 5.0);
        _lastTick = now;
        var before = _targetKbps;

        var baseRtt = BaseRtt;
        var queueMs = QueueMs;
        var haveRtt = baseRtt >= 0;
        // With no RTT sample baseRtt is -1, so thresholds fall to their floors and haveRtt gates
        // their use.
        var backoff = Math.Max(MinKbps, baseRtt / 2);   // queue > half min-RTT → back off
        var clear = Math.Max(60, baseRtt / 5);          // queue ≤ a fifth → may probe up

        if (_lossEwma > 0.10 || (haveRtt && queueMs > backoff))
        {
            _lastCongestionKbps = _targetKbps;
            // Heavy loss (over 25%) cuts to 60%, lighter loss or queuing to 80%.
            _targetKbps = Math.Max(MinKbps, _targetKbps * (_lossEwma > 0.25 ? 0.6 : 0.8));
            _holdUntil = now + 2500;
            _lossEwma *= 0.5; // don't re-fire on stale reports right away
        }
        else if (now >= _holdUntil && _lossEwma < 0.02 && (!haveRtt || queueMs <= clear))
        {
            var nearCongestion = _lastCongestionKbps > 0 && _targetKbps >= _lastCongestionKbps * 0.85;
            var gain = nearCongestion ? 1.02 : 1.08;
            // Growth is per second via dt: at 1.08 and dt 0.5 the target rises about 3.9%.
            _targetKbps = Math.Min(_maxKbps, _targetKbps * Math.Pow(gain, dt));
            // Once well above the last congestion point, that point is forgotten and the faster
            // gain returns.
            if (_targetKbps > _lastCongestionKbps * 1.25) _lastCongestionKbps = 0;
        }
        return Math.Abs(_targetKbps - before) >= 1;
    }

    /// <summary>Which mode the budget suits, with a deadband around thresholds
    /// so the pipeline isn't renegotiated while the link hovers between them.</summary>
    public double RecommendedScale(double currentScale, int fullResKbps)
    {
        // Up and down thresholds differ per level so a ratio between them keeps the current scale.
        var ratio = _targetKbps / Math.Max(1, fullResKbps);
        if (currentScale >= 1.0)
            return ratio < 0.30 ? 0.75 : 1.0;
        if (currentScale >= 0.75)
        {
            if (ratio < 0.15) return 0.5;
            if (ratio > 0.5) return 1.0;
            return 0.75;
        }
        if (currentScale >= 0.5)
        {
            if (ratio < 0.06) return 1.0 / 3.0;
            if (ratio > 0.28) return 0.75;
            return 0.5;
        }
        return ratio > 0.12 ? 0.5 : 1.0 / 3.0;
    }

    public static int FpsFor(int targetKbps, int profileFps)
        => targetKbps >= 400 ? (targetKbps >= 900 ? (targetKbps >= 2500 ? profileFps : Math.Min(profileFps, 30)) : Math.Min(profileFps, 15))
                             : Math.Min(profileFps, 8);

    public static int KeyframeIntervalMs(int targetKbps) => targetKbps >= 1000 ? 500 : 2000;

    /// <summary>RTT from an RTCP report block. LSR is the middle 32 bits of the
    /// NTP stamp we sent in our SR; DLSR is how long the peer held it. All in
    /// 1/65536-second units. Returns null when the peer hasn't echoed our SR.</summary>
    public static int? RttFromReport(uint lsr, uint dlsr, DateTime utcNow)
    {
        if (lsr == 0) return null;
        // Ticks are 100 ns; seconds since 1900 times 2^32 gives 32.32 NTP fixed point.
        var ntp = (ulong)((utcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10_000_000.0 * 4_294_967_296.0);
        var now = (uint)(ntp >> 16);
        // Unsigned subtraction wraps, so a stale LSR yields a huge value that the range check
        // discards.
        var rtt = (now - lsr - dlsr) * 1000.0 / 65536.0;
        return rtt >= 0 && rtt < 10_000 ? (int)rtt : null;
    }
}
