using System.Text;
using IxriTro.Signaling;
using IxriTro.Streaming;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace IxriTro.WebRTC;

/// <summary>
/// One remote session with a viewer: a peer connection that sends one of this computer's displays as
/// video, and a data channel that brings the viewer's mouse, keyboard and choice of display back.
/// </summary>
/// <remarks>
/// SignalingClient creates it when the session is accepted, carries its offer, answers and candidates,
/// and disposes it when the session ends. Its events come from SIPSorcery's threads and the capture
/// thread, so shared state is guarded by _gate, and events are raised outside it.
/// </remarks>
public sealed class WebRTCController : IDisposable
{
    /// <summary>The dynamic RTP payload type the video is offered under.</summary>
    private const int VideoPayloadId = 96;

    /// <summary>What a browser needs to accept H.264 the encoders here produce: packetized in single
    /// units or fragments, constrained baseline, and any level.</summary>
    private const string H264Parameters = "packetization-mode=1;profile-level-id=42e01f;level-asymmetry-allowed=1";

    private readonly object _gate = new();
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _channel;
    private IDisposable? _subscription;
    private bool _connected;
    private bool _closeRaised;
    private bool _disposed;
    private bool _inputFailureLogged;
    private bool _controlAllowed = true;
    private bool _displaySwitchAllowed = true;
    private string? _activeDisplayId;

    /// <summary>Whether the viewer's mouse and keyboard reach this computer. A change is told to the
    /// viewer at once.</summary>
    public bool ControlAllowed
    {
        get { lock (_gate) return _controlAllowed; }
        set
        {
            lock (_gate)
            {
                if (_controlAllowed == value) return;
                _controlAllowed = value;
            }

            SendDisplays();
        }
    }

    /// <summary>Whether the viewer may move the stream to another display. A change is told to the
    /// viewer at once.</summary>
    public bool DisplaySwitchAllowed
    {
        get { lock (_gate) return _displaySwitchAllowed; }
        set
        {
            lock (_gate)
            {
                if (_displaySwitchAllowed == value) return;
                _displaySwitchAllowed = value;
            }

            SendDisplays();
        }
    }

    /// <summary>The id of the display being sent: the primary one to begin with, then the viewer's
    /// choice. Null when the displays could not be enquired.</summary>
    public string? ActiveDisplayId
    {
        get { lock (_gate) return _activeDisplayId; }
    }

    /// <summary>The viewer switched the stream to another display.</summary>
    public event Action? DisplayChanged;

    /// <summary>A local description to send to the viewer, as JSON {type, sdp}: the answer to an offer
    /// the viewer renegotiated with.</summary>
    public event Action<string>? OnLocalSdpReady;

    /// <summary>A local ICE candidate to send to the viewer, as JSON {candidate, sdpMid, sdpMLineIndex}.</summary>
    public event Action<string>? OnLocalIceCandidateReady;

    /// <summary>The connection failed or was closed from the other side. Raised at most once, and not
    /// for the close that Dispose makes.</summary>
    public event Action? OnConnectionClosed;

    public WebRTCController()
    {
        var displays = SignalingClient.SafeDisplays();
        _activeDisplayId = (displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault())?.Id;
    }

    /// <summary>Builds the peer connection with the portal's ICE servers, a send-only video track in the
    /// codec the screen is encoded with, and the data channel the viewer talks over.</summary>
    public async Task InitializeAsync()
    {
        var codec = VideoEncoding.Codec;
        var servers = IceServers.Current;
        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = servers });
        var format = new VideoFormat(codec, VideoPayloadId, VideoFormat.DEFAULT_CLOCK_RATE,
            codec == VideoCodecsEnum.H264 ? H264Parameters : null);
        pc.addTrack(new MediaStreamTrack(format, MediaStreamStatusEnum.SendOnly));

        pc.onicecandidate += candidate =>
        {
            if (string.IsNullOrEmpty(candidate?.candidate)) return;
            OnLocalIceCandidateReady?.Invoke(new JObject
            {
                ["candidate"] = candidate.candidate,
                ["sdpMid"] = candidate.sdpMid,
                ["sdpMLineIndex"] = candidate.sdpMLineIndex,
            }.ToString(Formatting.None));
        };
        pc.onconnectionstatechange += OnConnectionStateChange;
        // The browser asks for a key frame (PLI or FIR) when its decoder has lost the picture.
        pc.OnReceiveReport += (_, media, report) =>
        {
            var feedback = report?.Feedback?.Header?.PayloadFeedbackMessageType;
            var id = ActiveDisplayId;
            if (media == SDPMediaTypesEnum.video && id != null &&
                feedback is PSFBFeedbackTypesEnum.PLI or PSFBFeedbackTypesEnum.FIR)
                ScreenStreamHub.RequestKeyFrame(id);
        };

        var channel = await pc.createDataChannel("control");
        channel.onopen += () =>
        {
            AgentLog.Write("[WebRTC] Data channel open.");
            SendDisplays();
        };
        channel.onmessage += (_, _, data) => HandleViewerMessage(Encoding.UTF8.GetString(data));

        lock (_gate)
        {
            if (!_disposed)
            {
                _pc = pc;
                _channel = channel;
                pc = null;
            }
        }

        // Ended while it was being built.
        if (pc != null)
            pc.close();
        else
            AgentLog.Write($"[WebRTC] Peer connection ready ({codec}, {servers.Count} ICE servers).");
    }

    /// <summary>Makes the offer, sets it as the local description and returns it as JSON {type, sdp}.</summary>
    public async Task<string> CreateOfferAsync()
    {
        var pc = Connection() ?? throw new InvalidOperationException("The session has no peer connection.");
        var offer = pc.createOffer();
        await pc.setLocalDescription(offer);
        return DescriptionJson(offer);
    }

    /// <summary>Sets the viewer's description, JSON {type, sdp}: the answer to this side's offer, or an
    /// offer of the viewer's, which is answered through OnLocalSdpReady.</summary>
    public async Task SetRemoteDescriptionAsync(string json)
    {
        var pc = Connection();
        if (pc == null || string.IsNullOrEmpty(json)) return;

        var description = JObject.Parse(json);
        var type = description["type"]?.ToString() switch
        {
            "offer" => RTCSdpType.offer,
            "answer" => (RTCSdpType?)RTCSdpType.answer,
            _ => null,
        };
        var sdp = description["sdp"]?.ToString();
        if (type == null || string.IsNullOrEmpty(sdp))
        {
            AgentLog.Write($"[WebRTC] Ignored a description of type '{description["type"]}' from the viewer.");
            return;
        }

        var result = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = type.Value, sdp = sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            AgentLog.Write($"[WebRTC] The viewer's {type} was refused: {result}.");
            return;
        }

        if (type != RTCSdpType.offer) return;
        var answer = pc.createAnswer();
        await pc.setLocalDescription(answer);
        OnLocalSdpReady?.Invoke(DescriptionJson(answer));
    }

    /// <summary>Adds one of the viewer's ICE candidates, JSON {candidate, sdpMid, sdpMLineIndex}. The
    /// empty candidate that marks the end of the viewer's gathering is skipped.</summary>
    public void AddIceCandidate(string json)
    {
        var pc = Connection();
        if (pc == null || string.IsNullOrEmpty(json)) return;

        var candidate = JObject.Parse(json);
        var line = candidate["candidate"]?.ToString();
        if (string.IsNullOrEmpty(line)) return;
        pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = line,
            sdpMid = candidate["sdpMid"]?.ToString(),
            sdpMLineIndex = candidate["sdpMLineIndex"]?.ToObject<ushort?>() ?? 0,
        });
    }

    /// <summary>Ends the stream and closes the connection, once.</summary>
    public void Dispose()
    {
        IDisposable? subscription;
        RTCPeerConnection? pc;
        RTCDataChannel? channel;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            subscription = _subscription;
            _subscription = null;
            pc = _pc;
            channel = _channel;
        }

        subscription?.Dispose();
        try
        {
            channel?.close();
            pc?.close();
        }
        catch (Exception ex)
        {
            AgentLog.Write("[WebRTC] Closing the connection failed: " + ex.Message);
        }

        AgentLog.Write("[WebRTC] Session ended.");
    }

    private RTCPeerConnection? Connection()
    {
        lock (_gate) return _disposed ? null : _pc;
    }

    private static string DescriptionJson(RTCSessionDescriptionInit description) =>
        new JObject { ["type"] = description.type.ToString(), ["sdp"] = description.sdp }.ToString(Formatting.None);

    private void OnConnectionStateChange(RTCPeerConnectionState state)
    {
        AgentLog.Write("[WebRTC] Connection " + state + ".");
        if (state == RTCPeerConnectionState.connected)
        {
            lock (_gate) _connected = true;
            Stream();
            return;
        }

        if (state is not (RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)) return;
        lock (_gate)
        {
            // A failure is followed by the close that ending the session makes; only the first counts.
            if (_closeRaised || _disposed) return;
            _closeRaised = true;
        }

        OnConnectionClosed?.Invoke();
    }

    /// <summary>Sends the active display into the video track, in place of the one sent before, once the
    /// connection is up.</summary>
    private void Stream()
    {
        IDisposable? previous;
        string? displayId;
        lock (_gate)
        {
            if (_disposed || !_connected || _pc == null) return;
            displayId = _activeDisplayId;
            previous = _subscription;
            _subscription = null;
            if (displayId != null)
            {
                var pc = _pc;
                _subscription = ScreenStreamHub.Subscribe(displayId, (duration, frame) => pc.SendVideo(duration, frame));
            }
        }

        previous?.Dispose();
        AgentLog.Write(displayId != null ? "[WebRTC] Streaming " + displayId + "." : "[WebRTC] No display to stream.");
    }

    /// <summary>One text message from the viewer over the data channel: mouse, key or switch-display.</summary>
    private void HandleViewerMessage(string text)
    {
        try
        {
            var message = JObject.Parse(text);
            var type = message["type"]?.ToString();
            switch (type)
            {
                case "mouse":
                case "key":
                    if (!ControlAllowed) return;
                    var applied = type == "key"
                        ? RemoteInput.Key(message["action"]?.ToString(), message["keyCode"]?.ToObject<int>() ?? 0)
                        : ApplyMouse(message);
                    if (!applied && !_inputFailureLogged)
                    {
                        _inputFailureLogged = true;
                        AgentLog.Write("[WebRTC] Windows refused the viewer's input (a program running as administrator may have focus).");
                    }

                    break;
                case "switch-display":
                    SwitchDisplay(message["id"]?.ToString());
                    break;
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write("[WebRTC] Message from the viewer failed: " + ex.Message);
        }
    }

    /// <summary>A mouse message, placed on the display being watched.</summary>
    private bool ApplyMouse(JObject message)
    {
        var id = ActiveDisplayId;
        var display = SignalingClient.SafeDisplays().FirstOrDefault(d => d.Id == id);
        if (display == null) return true;
        return RemoteInput.Mouse(display, message["action"]?.ToString(),
            message["x"]?.ToObject<double>() ?? 0, message["y"]?.ToObject<double>() ?? 0,
            message["button"]?.ToObject<int>() ?? 0, message["delta"]?.ToObject<int>() ?? 0);
    }

    /// <summary>Moves the stream to the display the viewer chose, if switching is allowed and the display
    /// is one of this computer's.</summary>
    private void SwitchDisplay(string? id)
    {
        if (!DisplaySwitchAllowed)
        {
            AgentLog.Write("[WebRTC] The viewer asked for another display, but switching is locked.");
            return;
        }

        if (string.IsNullOrEmpty(id) || SignalingClient.SafeDisplays().All(d => d.Id != id))
        {
            AgentLog.Write("[WebRTC] The viewer asked for an unknown display: " + id);
            return;
        }

        lock (_gate)
        {
            if (_disposed || _activeDisplayId == id) return;
            _activeDisplayId = id;
        }

        AgentLog.Write("[WebRTC] The viewer switched to " + id + ".");
        Stream();
        DisplayChanged?.Invoke();
        SendDisplays();
    }

    /// <summary>Tells the viewer this computer's displays, the one being sent, and what it may do, once
    /// the channel is open.</summary>
    private void SendDisplays()
    {
        RTCDataChannel? channel;
        string? active;
        bool canSwitch, controlAllowed;
        lock (_gate)
        {
            channel = _disposed ? null : _channel;
            active = _activeDisplayId;
            canSwitch = _displaySwitchAllowed;
            controlAllowed = _controlAllowed;
        }

        if (channel == null || channel.readyState != RTCDataChannelState.open) return;
        var message = new JObject
        {
            ["type"] = "displays",
            ["displays"] = new JArray(SignalingClient.SafeDisplays().Select(d => new JObject
            {
                ["id"] = d.Id,
                ["primary"] = d.IsPrimary,
                ["width"] = d.Width,
                ["height"] = d.Height,
            })),
            ["active"] = active,
            ["canSwitch"] = canSwitch,
            ["controlAllowed"] = controlAllowed,
        };
        try
        {
            channel.send(message.ToString(Formatting.None));
        }
        catch (Exception ex)
        {
            AgentLog.Write("[WebRTC] Could not tell the viewer about the displays: " + ex.Message);
        }
    }
}
