// Stand-in for SIPSorcery's media track (SIPSorcery.Net.MediaStreamTrack) and SIPSorceryMedia.Abstractions'
// VideoFormat, not served here: only the members the agent's WebRTCController calls, under the names those
// packages give them, so the real packages can take their place.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>A video codec as offered in SDP: its codec, payload id, clock rate and fmtp parameters.</summary>
    public struct VideoFormat
    {
        public const int DEFAULT_CLOCK_RATE = 90000;

        public VideoCodecsEnum Codec;
        public int FormatID;
        public int ClockRate;
        public string? Parameters;

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = DEFAULT_CLOCK_RATE, string? parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
        }
    }
}

namespace SIPSorcery.Net
{
    /// <summary>Which way a track's media flows.</summary>
    public enum MediaStreamStatusEnum
    {
        SendRecv,
        SendOnly,
        RecvOnly,
        Inactive,
    }

    /// <summary>A local video track, described in the SDP by its format and direction.</summary>
    public class MediaStreamTrack
    {
        internal VideoFormat Format { get; }
        internal MediaStreamStatusEnum Status { get; }

        public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        {
            Format = format;
            Status = streamStatus;
        }
    }
}
