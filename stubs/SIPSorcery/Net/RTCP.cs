// Stand-in for SIPSorcery's RTCP report types (SIPSorcery.Net), not served here: only what the agent's
// WebRTCController reads from a received report, the payload-specific feedback type of a key-frame request,
// under the names SIPSorcery gives them.
namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio,
    video,
    application,
}

/// <summary>Payload-specific feedback types (RFC 4585, 5104): PLI and FIR ask the sender for a key frame.</summary>
public enum PSFBFeedbackTypesEnum
{
    unassigned = 0,
    PLI = 1,
    SLI = 2,
    RPSI = 3,
    FIR = 4,
}

public class RTCPHeader
{
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; set; }
}

public class RTCPFeedback
{
    public RTCPHeader? Header { get; set; }
}

public class RTCPCompoundPacket
{
    public RTCPFeedback? Feedback { get; set; }
}
