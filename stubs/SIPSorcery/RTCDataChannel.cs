// STAND-IN for SIPSorcery's data channel and RTCP types (see RTCPeerConnection.cs): messages go to
// the paired channel in memory, in order.

namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closing, closed }
public enum DataChannelPayloadProtocols { Control = 50, WebRTC_String = 51, WebRTC_Binary = 53 }
public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public class RTCDataChannel
{
    private RTCDataChannel? _remote;
    private Task _inbound = Task.CompletedTask;
    private readonly object _gate = new();

    internal RTCDataChannel(string label) => this.label = label;

    public string label { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    public event Action? onopen;
    public event Action? onclose;
    public event OnDataChannelMessageDelegate? onmessage;

    internal static void Pair(RTCDataChannel a, RTCDataChannel b)
    {
        a._remote = b;
        b._remote = a;
        b.readyState = RTCDataChannelState.open;
    }

    internal void Open()
    {
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    public void send(string message) => Send(DataChannelPayloadProtocols.WebRTC_String, System.Text.Encoding.UTF8.GetBytes(message));

    public void send(byte[] data) => Send(DataChannelPayloadProtocols.WebRTC_Binary, data);

    private void Send(DataChannelPayloadProtocols protocol, byte[] data)
    {
        if (readyState != RTCDataChannelState.open || _remote is not { } r) throw new InvalidOperationException("El canal de datos no está abierto");
        lock (r._gate) r._inbound = r._inbound.ContinueWith(_ => r.onmessage?.Invoke(r, protocol, data), TaskScheduler.Default);
    }

    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
        _remote?.close();
    }
}

public enum RTCPReportTypesEnum : byte { SR = 200, RR = 201, SDES = 202, BYE = 203, APP = 204, RTPFB = 205, PSFB = 206 }
public enum RTCPFeedbackTypesEnum : byte { unassigned = 0, NACK = 1 }
public enum PSFBFeedbackTypesEnum : byte { unassigned = 0, PLI = 1, SLI = 2, RPSI = 3, FIR = 4 }

public class RTCPHeader
{
    public RTCPReportTypesEnum PacketType;
    public RTCPFeedbackTypesEnum FeedbackMessageType;
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType;
}

public class RTCPFeedback
{
    public RTCPHeader Header;
    public uint SenderSSRC;
    public uint MediaSSRC;
    public ushort PID;
    public ushort BLP;

    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, RTCPFeedbackTypesEnum feedbackMessageType, ushort sequenceNo, ushort bitMask)
    {
        Header = new RTCPHeader { PacketType = RTCPReportTypesEnum.RTPFB, FeedbackMessageType = feedbackMessageType };
        SenderSSRC = senderSsrc;
        MediaSSRC = mediaSsrc;
        PID = sequenceNo;
        BLP = bitMask;
    }

    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
    {
        Header = new RTCPHeader { PacketType = RTCPReportTypesEnum.PSFB, PayloadFeedbackMessageType = feedbackMessageType };
        SenderSSRC = senderSsrc;
        MediaSSRC = mediaSsrc;
    }
}

public class ReceptionReportSample
{
    public uint SSRC;
    public byte FractionLost;
    public int PacketsLost;
    public uint ExtendedHighestSequenceNumber;
    public uint Jitter;
    public uint LastSenderReportTimestamp;
    public uint DelaySinceLastSenderReport;
}

public class RTCPReceiverReport
{
    public uint SSRC;
    public List<ReceptionReportSample> ReceptionReports = [];
}

public class RTCPSenderReport
{
    public uint SSRC;
    public List<ReceptionReportSample> ReceptionReports = [];
}

public class RTCPCompoundPacket
{
    public RTCPSenderReport? SenderReport { get; set; }
    public RTCPReceiverReport? ReceiverReport { get; set; }
    public RTCPFeedback? Feedback { get; set; }
}
