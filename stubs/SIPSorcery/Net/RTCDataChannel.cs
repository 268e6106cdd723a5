// Stand-in for SIPSorcery's WebRTC data channel (SIPSorcery.Net.RTCDataChannel), not served here: only the
// members the agent's WebRTCController calls, under the names SIPSorcery gives them. It carries nothing: it
// opens when its peer connection connects and closes with it.
namespace SIPSorcery.Net;

public enum RTCDataChannelState
{
    connecting,
    open,
    closing,
    closed,
}

/// <summary>How a data channel message's bytes are to be read.</summary>
public enum DataChannelPayloadProtocols
{
    WebRTC_String = 51,
    WebRTC_Binary = 53,
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public class RTCDataChannel
{
    public string label { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

    public event Action? onopen;
#pragma warning disable CS0067 // The stand-in has no remote peer to receive from.
    public event OnDataChannelMessageDelegate? onmessage;
#pragma warning restore CS0067

    internal RTCDataChannel(string label) => this.label = label;

    /// <summary>Sends a text message to the remote peer; the stand-in drops it.</summary>
    public void send(string message)
    {
    }

    public void close() => readyState = RTCDataChannelState.closed;

    internal void Open()
    {
        if (readyState != RTCDataChannelState.connecting) return;
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }
}
