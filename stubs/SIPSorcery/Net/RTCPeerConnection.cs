// Stand-in for SIPSorcery's WebRTC peer connection (SIPSorcery.Net.RTCPeerConnection), whose ICE, DTLS and
// SRTP stack is not served here: only the members the agent's WebRTCController calls, under the names
// SIPSorcery gives them, so the real package can take its place. It does no networking: its offer and
// answer are built from the tracks and channels added, setting a remote answer (or the local answer to a
// remote offer) connects it, and the video frames sent to it are only counted.
using System.Net;
using System.Text;

namespace SIPSorcery.Net;

public class RTCIceServer
{
    public string urls = string.Empty;
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
}

public enum RTCSdpType
{
    offer,
    answer,
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = string.Empty;
}

public enum SetDescriptionResultEnum
{
    OK,
    Error,
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = string.Empty;
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate
{
    public string candidate { get; init; } = string.Empty;
    public string? sdpMid { get; init; }
    public ushort sdpMLineIndex { get; init; }
}

public enum RTCPeerConnectionState
{
    @new,
    connecting,
    connected,
    disconnected,
    failed,
    closed,
}

public class RTCPeerConnection
{
    private readonly object _gate = new();
    private readonly List<MediaStreamTrack> _tracks = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly string _sessionId = Random.Shared.NextInt64(1, long.MaxValue).ToString();
    private int _sdpVersion;
    private bool _localOfferPending;
    private bool _remoteOfferPending;
    private int _framesSent;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    /// <summary>Stand-in only: the video frames handed to <see cref="SendVideo"/> while connected.</summary>
    public int FramesSent => Volatile.Read(ref _framesSent);

#pragma warning disable CS0067 // The stand-in gathers no candidates and receives no reports.
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
#pragma warning restore CS0067
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
    }

    public void addTrack(MediaStreamTrack track)
    {
        lock (_gate) _tracks.Add(track);
    }

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var channel = new RTCDataChannel(label);
        lock (_gate) _channels.Add(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer() => Describe(RTCSdpType.offer);

    public RTCSessionDescriptionInit createAnswer() => Describe(RTCSdpType.answer);

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        bool connects;
        lock (_gate)
        {
            connects = init.type == RTCSdpType.answer && _remoteOfferPending;
            _remoteOfferPending = false;
            _localOfferPending = init.type == RTCSdpType.offer;
        }

        if (connects) Connect();
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        if (!init.sdp.StartsWith("v=0")) return SetDescriptionResultEnum.Error;
        lock (_gate)
        {
            if (init.type == RTCSdpType.offer)
            {
                _remoteOfferPending = true;
                return SetDescriptionResultEnum.OK;
            }

            // An answer is only taken to an offer this side made.
            if (!_localOfferPending) return SetDescriptionResultEnum.Error;
            _localOfferPending = false;
        }

        Connect();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidateInit)
    {
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        if (connectionState == RTCPeerConnectionState.connected) Interlocked.Increment(ref _framesSent);
    }

    public void close()
    {
        List<RTCDataChannel> channels;
        lock (_gate)
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            connectionState = RTCPeerConnectionState.closed;
            channels = _channels.ToList();
        }

        foreach (var channel in channels) channel.close();
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    /// <summary>Goes straight to connected, as the real stack does once ICE and DTLS are through, and then
    /// opens the data channels.</summary>
    private void Connect()
    {
        List<RTCDataChannel> channels;
        lock (_gate)
        {
            if (connectionState != RTCPeerConnectionState.@new) return;
            connectionState = RTCPeerConnectionState.connected;
            channels = _channels.ToList();
        }

        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        foreach (var channel in channels) channel.Open();
    }

    /// <summary>One m= section per video track, then one for the data channels if there are any.</summary>
    private RTCSessionDescriptionInit Describe(RTCSdpType type)
    {
        var sdp = new StringBuilder();
        lock (_gate)
        {
            var sections = _tracks.Count + (_channels.Count > 0 ? 1 : 0);
            sdp.Append("v=0\r\no=- ").Append(_sessionId).Append(' ').Append(++_sdpVersion).Append(" IN IP4 127.0.0.1\r\n")
                .Append("s=-\r\nt=0 0\r\na=group:BUNDLE ").Append(string.Join(' ', Enumerable.Range(0, sections))).Append("\r\n");
            var mid = 0;
            foreach (var track in _tracks)
            {
                var f = track.Format;
                sdp.Append("m=video 9 UDP/TLS/RTP/SAVPF ").Append(f.FormatID).Append("\r\nc=IN IP4 0.0.0.0\r\n")
                    .Append("a=mid:").Append(mid++).Append("\r\na=").Append(track.Status.ToString().ToLowerInvariant()).Append("\r\n")
                    .Append("a=rtcp-mux\r\na=rtpmap:").Append(f.FormatID).Append(' ').Append(f.Codec).Append('/').Append(f.ClockRate).Append("\r\n")
                    .Append("a=rtcp-fb:").Append(f.FormatID).Append(" nack pli\r\n");
                if (!string.IsNullOrEmpty(f.Parameters)) sdp.Append("a=fmtp:").Append(f.FormatID).Append(' ').Append(f.Parameters).Append("\r\n");
            }

            if (_channels.Count > 0)
                sdp.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\n")
                    .Append("a=mid:").Append(mid).Append("\r\na=sctp-port:5000\r\n");
        }

        return new RTCSessionDescriptionInit { type = type, sdp = sdp.ToString() };
    }
}
