// STAND-IN for the SIPSorcery WebRTC stack (package SIPSorcery, namespace SIPSorcery.Net), which no
// registry here serves. A plain in-process stand-in, not the real stack: no ICE, DTLS, SRTP or SCTP.
// Only the members ZenbeZa calls, named and shaped as in the package so that it can replace this.
// Two connections in one process pair up through the SDP they exchange (each SDP names its
// connection); once the offerer takes the answer both go connected, the offerer's data channels
// open on the answerer, and data channel messages, RTP and RTCP pass between them in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { answer, offer, pranswer, rollback }
public enum RTCPeerConnectionState { closed, failed, disconnected, @new, connecting, connected }
public enum SetDescriptionResultEnum { OK, Error, NoRemoteMedia, VideoIncompatible }
public enum SDPMediaTypesEnum { audio, video, application, data, control, image, message }
public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceServer
{
    public string urls = "";
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers = [];
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate
{
    public string candidate { get; init; } = "";
    public string? sdpMid { get; init; }
    public ushort sdpMLineIndex { get; init; }
}

public class MediaStreamTrack
{
    public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
    {
        Format = format;
        StreamStatus = streamStatus;
    }
    internal VideoFormat Format { get; }
    internal MediaStreamStatusEnum StreamStatus { get; }
}

public class RTCPeerConnection : IDisposable
{
    private static readonly ConcurrentDictionary<string, RTCPeerConnection> Live = new();
    private readonly string _name = Guid.NewGuid().ToString("N");
    private readonly string _fingerprint;
    private readonly List<RTCDataChannel> _channels = [];
    private MediaStreamTrack? _video;
    private RTCPeerConnection? _peer;
    private List<VideoFormat> _offeredVideo = [];

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        // An SDP fingerprint like a real one, from a random key of this connection.
        _fingerprint = string.Join(":", SHA256.HashData(RandomNumberGenerator.GetBytes(32)).Select(b => b.ToString("X2")));
        VideoStream = new VideoStream(this);
        Live[_name] = this;
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public VideoStream VideoStream { get; }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;

    public void addTrack(MediaStreamTrack track) => _video = track;

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var dc = new RTCDataChannel(label);
        lock (_channels) _channels.Add(dc);
        return Task.FromResult(dc);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null) =>
        new() { type = RTCSdpType.offer, sdp = Sdp(_video?.Format.FormatID ?? 96, _video?.StreamStatus ?? MediaStreamStatusEnum.RecvOnly) };

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null)
    {
        var status = _video?.StreamStatus ?? MediaStreamStatusEnum.Inactive;
        return new() { type = RTCSdpType.answer, sdp = Sdp(_offeredVideo.FirstOrDefault()?.FormatID ?? 96, status) };
    }

    private string Sdp(int videoPt, MediaStreamStatusEnum video) =>
        $"v=0\r\no=- {_name} 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0 1\r\n" +
        $"a=fingerprint:sha-256 {_fingerprint}\r\n" +
        $"m=video 9 UDP/TLS/RTP/SAVPF {videoPt}\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\n" +
        $"a=rtpmap:{videoPt} H264/90000\r\na={video.ToString().ToLowerInvariant()}\r\n" +
        "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:1\r\na=sctp-port:5000\r\n";

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        // No ICE: the one candidate is this process's loopback.
        onicecandidate?.Invoke(new RTCIceCandidate { candidate = "candidate:1 1 udp 2130706431 127.0.0.1 9 typ host", sdpMid = "0", sdpMLineIndex = 0 });
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var o = Regex.Match(init.sdp, @"^o=- (\w+) ", RegexOptions.Multiline);
        if (!o.Success || !Live.TryGetValue(o.Groups[1].Value, out var peer) || peer == this) return SetDescriptionResultEnum.Error;
        _peer = peer;
        if (init.type == RTCSdpType.offer)
        {
            _offeredVideo = Regex.Matches(init.sdp, @"a=rtpmap:(\d+) H264/90000")
                .Select(m => new VideoFormat(VideoCodecsEnum.H264, int.Parse(m.Groups[1].Value))).ToList();
            if (_video != null && _offeredVideo.Count == 0) return SetDescriptionResultEnum.VideoIncompatible;
            if (_offeredVideo.Count > 0) OnVideoFormatsNegotiated?.Invoke([_offeredVideo[0]]);
            return SetDescriptionResultEnum.OK;
        }
        // The offerer takes the answer: both sides connect and the channels open on the answerer.
        var pt = Regex.Match(init.sdp, @"a=rtpmap:(\d+) H264/90000");
        if (pt.Success) OnVideoFormatsNegotiated?.Invoke([new VideoFormat(VideoCodecsEnum.H264, int.Parse(pt.Groups[1].Value))]);
        Task.Run(() =>
        {
            SetState(RTCPeerConnectionState.connected);
            peer.SetState(RTCPeerConnectionState.connected);
            List<RTCDataChannel> mine;
            lock (_channels) mine = [.. _channels];
            foreach (var dc in mine)
            {
                var remote = new RTCDataChannel(dc.label);
                lock (peer._channels) peer._channels.Add(remote);
                RTCDataChannel.Pair(dc, remote);
                peer.ondatachannel?.Invoke(remote);
                dc.Open();
            }
        });
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidateInit) { } // no ICE in this stand-in

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback) =>
        _peer?.Deliver(() => _peer.OnReceiveReport?.Invoke(Loopback, mediaType, new RTCPCompoundPacket { Feedback = feedback }));

    internal void SendRtp(RTPPacket packet) =>
        _peer?.Deliver(() => _peer.OnRtpPacketReceived?.Invoke(Loopback, SDPMediaTypesEnum.video, packet));

    private static readonly IPEndPoint Loopback = new(IPAddress.Loopback, 9);
    private Task _inbound = Task.CompletedTask;

    // Ordered, off the sender's thread, as from a network.
    private void Deliver(Action a)
    {
        lock (Live) _inbound = _inbound.ContinueWith(_ => a(), TaskScheduler.Default);
    }

    private void SetState(RTCPeerConnectionState s)
    {
        if (connectionState == s || connectionState == RTCPeerConnectionState.closed) return;
        connectionState = s;
        onconnectionstatechange?.Invoke(s);
    }

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed) return;
        Live.TryRemove(_name, out _);
        List<RTCDataChannel> mine;
        lock (_channels) mine = [.. _channels];
        foreach (var dc in mine) dc.close();
        SetState(RTCPeerConnectionState.closed);
        _peer?.SetState(RTCPeerConnectionState.closed);
    }

    public void Close(string reason) => close();

    public void Dispose() => close();
}

public class RTCOfferOptions { }
public class RTCAnswerOptions { }
public class RTCDataChannelInit { }

/// <summary>The video stream of a connection; SendRtpRaw hands the packet to the paired one.</summary>
public class VideoStream
{
    private readonly RTCPeerConnection _pc;
    internal VideoStream(RTCPeerConnection pc) => _pc = pc;

    public void SendRtpRaw(byte[] data, uint timestamp, int markerBit, int payloadType, ushort seqNum) =>
        _pc.SendRtp(new RTPPacket
        {
            Header = new RTPHeader { SequenceNumber = seqNum, Timestamp = timestamp, MarkerBit = markerBit, PayloadType = payloadType },
            Payload = data,
        });
}

public class RTPHeader
{
    public ushort SequenceNumber;
    public uint Timestamp;
    public int MarkerBit;
    public int PayloadType;
}

public class RTPPacket
{
    public RTPHeader Header = new();
    public byte[] Payload = [];
}
