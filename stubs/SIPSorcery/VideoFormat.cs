// STAND-IN for the SIPSorceryMedia.Abstractions types that the SIPSorcery package brings with it
// (see RTCPeerConnection.cs).
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { VP8, H264, VP9, H265, AV1, Unknown }

public class VideoFormat
{
    public const int DEFAULT_CLOCK_RATE = 90000;

    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = DEFAULT_CLOCK_RATE)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
    }

    public VideoCodecsEnum Codec { get; }
    public int FormatID { get; }
    public int ClockRate { get; }
}
