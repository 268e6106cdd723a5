using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using IxriTro.Displays;
using IxriTro.Streaming;
using IxriTro.WebRTC;

namespace IxriTro.Signaling;

public class SignalingClient
{
    private readonly AgentIdentity _identity;
    private ClientWebSocket? _ws;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0);

    // Sessions are tracked, and touched, from several threads, so every
    // collection below is guarded by _gate.
    private readonly object _gate = new();
    private readonly Dictionary<string, WebRTCController> _sessions = new();
    private readonly Dictionary<string, ConsentWindow> _prompts = new();

    // The side panel's picture of the sessions this agent knows about, kept up
    // to date as their progress changes.
    private readonly Dictionary<string, ConnectionInfo> _connections = new();

    // Whether each of a session's people may take control, kept here as well so
    // a switch made before the WebRTC connection has begun is still applied.
    private readonly HashSet<string> _controlLocked = new();

    // Likewise whether a session's people may switch between this computer's
    // displays, kept here so that switch still applies before the session has
    // begun.
    private readonly HashSet<string> _displayLocked = new();

    // Sessions the user at this computer has agreed to in the consent prompt;
    // only these are started when the server reports them accepted.
    private readonly HashSet<string> _acceptedHere = new();

    /// <summary>
    /// Only these statuses keep a session on the panel.
    /// </summary>
    private static readonly HashSet<string> LiveStatuses = new() { "requested", "accepted", "connecting", "active" };

    public event Action? StatusChanged;

    public event Action? UpdateCheckRequested;

    /// <summary>A change to the sessions this agent knows about. An empty list tells
    /// the panel there are none, as after a disconnect.</summary>
    public event Action<IReadOnlyList<ConnectionInfo>>? ConnectionsChanged;

    public IReadOnlyList<ConnectionInfo> Connections
    {
        get
        {
            // Returns a copy, so callers can enumerate it while other threads change the sessions.
            lock (_gate) return _connections.Values.ToList();
        }
    }

    /// <summary>False while anyone on this computer is looking at the screen, or
    /// still considering a request to.</summary>
    public bool IsIdle
    {
        get
        {
            lock (_gate) return _sessions.Count == 0 && _prompts.Count == 0;
        }
    }

    public string Status { get; private set; } = "Starting...";

    public SignalingClient(AgentIdentity identity)
    {
        _identity = identity;
    }

    public void Start()
    {
        _ = Task.Run(RunAsync);
    }

    /// <summary>Restarts the connection right away, but picks up again once signed in.</summary>
    public void Reconnect()
    {
        // Cleared first, so the woken loop reads the identity again instead of going back to
        // waiting for a relink.
        _waitForRelink = false;
        try
        {
            _ws?.Abort();
        }
        catch
        {
        }

        // Wakes RunAsync from whichever wait it is in, the one for an unlinked computer or the
        // backoff delay, so the new attempt starts now.
        _wake.Release();
    }

    /// <summary>
    /// Set when the server turns this computer away, or hands it to another
    /// computer. That answer does not change until this computer goes through
    /// linking again, so the agent keeps asking only after signing back in.
    /// </summary>
    private volatile bool _waitForRelink;

    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    private async Task RunAsync()
    {
        var backoffSeconds = 1;
        while (!_cts.IsCancellationRequested)
        {
            string? serverUrl = null;
            JObject? register = null;

            // _waitForRelink blocks both the token and the legacy path, so neither is retried
            // while the server's refusal still stands.
            if (!_waitForRelink && _identity.IsLinked)
            {
                serverUrl = AgentIdentity.ToWebSocketUrl(_identity.ServerOrigin);
                register = new JObject
                {
                    ["type"] = "register",
                    ["token"] = _identity.Token,
                    ["version"] = App.Version,
                };
            }
            else if (!_waitForRelink && !string.IsNullOrEmpty(_identity.LegacyEmployeeUsername))
            {
                // Older config files carry no token; keep reaching the old server
                // from them until that computer is sent through linking once.
                serverUrl = _identity.LegacyServerUrl ?? AgentIdentity.ToWebSocketUrl(App.PortalOrigin);
                register = new JObject
                {
                    ["type"] = "register",
                    ["employeeId"] = _identity.LegacyEmployeeUsername,
                    ["version"] = App.Version,
                };
            }

            if (serverUrl == null)
            {
                if (!_waitForRelink)
                    SetStatus("Not linked: open Ixreto Connect on this PC");
                try
                {
                    // Nothing to do until this computer is linked again.
                    await _wake.WaitAsync(_cts.Token);
                }
                catch (OperationCanceledException)
                {
                }

                continue;
            }

            var registered = false;
            try
            {
                _ws = new ClientWebSocket();
                await _ws.ConnectAsync(new Uri(serverUrl), _cts.Token);
                AgentLog.Write("WebSocket connected to " + serverUrl);

                // Send registration message
                await SendAsync(register!.ToString());

                registered = await ReceiveLoop();
            }
            catch (Exception ex) when (!_cts.IsCancellationRequested)
            {
                AgentLog.Write("WebSocket error: " + ex.Message);
                // connection lost, will retry after delay
            }
            finally
            {
                try
                {
                    _ws?.Dispose();
                }
                catch
                {
                }

                // Every session known through this connection is dropped when it goes. The panel
                // then receives an empty list, the "none" case ConnectionsChanged describes.
                lock (_gate)
                {
                    _connections.Clear();
                }

                RaiseConnectionsChanged();
            }

            if (_cts.IsCancellationRequested) break;

            // When waiting for a relink there is no delay to take; the loop returns to the top and
            // parks on _wake there.
            if (!_waitForRelink)
            {
                // The backoff is reset only after the server accepted the registration. A socket
                // that connects but is then refused keeps growing the delay.
                if (registered)
                {
                    backoffSeconds = 1;
                }

                SetStatus($"Reconnecting in {backoffSeconds} s...");
                try
                {
                    // Reconnect() can cut the wait short. A wait that times out takes no later
                    // release with it, so a relink after it still wakes the loop parked on _wake.
                    await _wake.WaitAsync(TimeSpan.FromSeconds(backoffSeconds), _cts.Token);
                }
                catch (OperationCanceledException)
                {
                }

                // Doubles up to a cap: 1, 2, 4, 8, 16, 30, 30 seconds between attempts.
                backoffSeconds = Math.Min(30, backoffSeconds * 2);
            }
        }
    }

    private async Task SendAsync(string message)
    {
        // Only one send is in flight at a time; ClientWebSocket allows a single outstanding
        // SendAsync, and sends here come from many threads.
        await _sendLock.WaitAsync();
        try
        {
            // A message sent while the socket is not open is dropped without error. Failures are
            // logged and never thrown to the caller.
            if (_ws != null && _ws.State == WebSocketState.Open)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(message);
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write("[Signaling] Send failed: " + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task<bool> ReceiveLoop()
    {
        var buffer = new byte[8192];
        var registered = false;
        // Works on the socket this connection started with for its whole life.
        var ws = _ws!;
        while (ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            // A message can arrive in several frames; they are gathered until EndOfMessage, or
            // until a close frame ends the message early.
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                AgentLog.Write($"WebSocket closed by server ({ws.CloseStatus} {ws.CloseStatusDescription}).");
                break;
            }

            // Only text frames are read; binary messages are skipped.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;

            var data = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            Console.WriteLine("[Signaling] Received: " + data);
            JObject json;
            try
            {
                json = JObject.Parse(data);
            }
            catch
            {
                // A text message that is not JSON is ignored, and the loop keeps running.
                continue;
            }

            var type = json["type"]?.ToString();

            if (type == "registered")
            {
                registered = true;
                SetStatus($"Connected as {json["name"]}");
                AgentLog.Write($"Registered as {json["name"]} ({json["employeeId"]})");
                SendDiagnostics();
                continue;
            }

            // With _waitForRelink set, RunAsync skips the backoff after this connection drops and
            // parks at the top of the loop until Reconnect is called.
            if (type == "register-failed" || type == "replaced")
            {
                // Neither answer changes until this computer is linked again.
                _waitForRelink = true;
                SetStatus(type == "replaced"
                    ? "Linked on another PC: open Ixreto Connect here to use this PC"
                    : $"Not connected: {json["reason"]}");
                AgentLog.Write($"Server said {type}: {json["reason"]}");
                continue;
            }

            // Everything else, including messages before "registered", goes to
            // HandleSignalingMessage, which parses the text again.
            HandleSignalingMessage(data);
        }

        return registered;
    }

    /// <summary>
    /// The method is async void, so every exception must stay inside the try below; one that
    /// escaped could not be observed by the caller.
    /// </summary>
    private async void HandleSignalingMessage(string data)
    {
        try
        {
            var message = JObject.Parse(data);
            var type = message["type"]?.ToString();

            if (type == "ice-servers")
            {
                IceServers.Apply(message["iceServers"] as JArray);
                return;
            }

            // The server reports what happened to a session, and a session leaving
            // the active screen frees another for its place.
            if (type == "session-activity")
            {
                UpdateConnection(message["session"] as JObject);
                return;
            }

            if (type == "check-updates")
            {
                AgentLog.Write("[Update] The server asked for an update check.");
                UpdateCheckRequested?.Invoke();
                return;
            }

            if (type == "get-log")
            {
                // Part of the log, read where it already is on this computer, so
                // that a problem can be reported by someone still only on the
                // portal, without copying anything or asking them here.
                var maxBytes = message["maxBytes"]?.ToObject<int>() ?? 128 * 1024;
                // The size is kept between 1 KiB and 512 KiB. For example, 10 becomes 1024,
                // 2,000,000 becomes 524,288, and no value gives 131,072.
                maxBytes = Math.Max(1024, Math.Min(512 * 1024, maxBytes));
                var reply = new JObject
                {
                    ["type"] = "log",
                    ["requestId"] = message["requestId"]?.ToString(),
                    ["file"] = AgentLog.FilePath,
                    ["agent"] = App.Version,
                    ["content"] = AgentLog.Tail(maxBytes),
                };
                _ = SendAsync(reply.ToString());
                AgentLog.Write("[Log] The server asked for this log; the last part of it has been sent.");
                return;
            }

            // Support chat: a line from the portal may want a balloon here, and
            // a line read or removed on the portal must close at once.
            if (type == "chat-message")
            {
                // Alert windows are WPF, so they are created on the UI thread. Nothing is shown
                // when there is no running Application.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    MessageAlertWindow.Notify(
                        message["senderName"]?.ToString(),
                        message["roomId"]?.ToString(),
                        message["messageId"]?.ToString())));
                return;
            }
            if (type == "chat-read")
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    MessageAlertWindow.RoomRead(message["roomId"]?.ToString())));
                return;
            }
            if (type == "chat-message-removed")
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    MessageAlertWindow.MessageRemoved(message["messageId"]?.ToString())));
                return;
            }

            // Every message type below concerns one session, and a message without a sessionId is
            // ignored.
            var sessionId = message["sessionId"]?.ToString();
            if (string.IsNullOrEmpty(sessionId))
                return;

            if (type == "request")
            {
                ShowConsent(sessionId, message["requesterName"]?.ToString());
            }
            else if (type == "accepted")
            {
                ClosePrompt(sessionId);
                bool agreedHere;
                lock (_gate)
                {
                    // Remove returns true only the first time, so a repeated "accepted" for the
                    // same session does not start it twice. It is also false for a session agreed
                    // to nowhere on this computer.
                    agreedHere = _acceptedHere.Remove(sessionId);
                }

                if (agreedHere)
                    StartWebRTC(sessionId);
                else
                    AgentLog.Write($"Session {sessionId} was not accepted on this computer; not starting it.");
            }
            else if (type == "sdp")
            {
                var controller = GetSession(sessionId);
                if (controller != null)
                {
                    var sdpJson = message["sdp"]?.ToString();
                    // Offers and candidates for a session with no live controller are dropped,
                    // such as one that has not started or has already ended.
                    await controller.SetRemoteDescriptionAsync(sdpJson!);
                }
            }
            else if (type == "ice")
            {
                var controller = GetSession(sessionId);
                if (controller != null)
                {
                    var candidateJson = message["candidate"]?.ToString();
                    controller.AddIceCandidate(candidateJson!);
                }
            }
            else if (type == "end")
            {
                lock (_gate)
                {
                    // Forgotten here, so an "accepted" arriving after the end cannot start a
                    // session the user agreed to earlier.
                    _acceptedHere.Remove(sessionId);
                }

                ClosePrompt(sessionId);
                EndWebRTC(sessionId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error handling signaling message: {ex.Message}");
        }
    }

    /// <summary>Keeps one session's entry up to date with the server's picture of it, and
    /// tells the panel.</summary>
    private void UpdateConnection(JObject? session)
    {
        if (session == null) return;

        var id = session["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return;

        var status = session["status"]?.ToString() ?? "";
        // This computer's displays are enquired before _gate is taken.
        var displays = SafeDisplays();
        lock (_gate)
        {
            // Any status outside LiveStatuses removes the entry, along with its control and
            // display locks, so those do not carry over.
            if (LiveStatuses.Contains(status))
            {
                var connection = new ConnectionInfo
                {
                    Id = id,
                    Role = session["role"]?.ToString() ?? "viewing",
                    OtherName = session["otherName"]?.ToString() ?? "Someone",
                    Status = status,
                    ControlAllowed = !_controlLocked.Contains(id),
                    DisplaySwitchAllowed = !_displayLocked.Contains(id),
                };
                // No controller exists yet for a session that has not started; FillDisplayInfo
                // then leaves the active display unset.
                _sessions.TryGetValue(id, out var live);
                FillDisplayInfo(connection, live, displays);
                _connections[id] = connection;
            }
            else
            {
                _connections.Remove(id);
                _controlLocked.Remove(id);
                _displayLocked.Remove(id);
            }
        }

        RaiseConnectionsChanged();
    }

    /// <summary>This computer's displays, as seen from the user's session, and an
    /// empty list rather than an error if they cannot be enquired.</summary>
    internal static List<DisplayInfo> SafeDisplays()
    {
        try
        {
            return DisplayManager.GetDisplays()
                   ?? new List<DisplayInfo>();
        }
        catch
        {
            return new List<DisplayInfo>();
        }
    }

    /// <summary>
    /// What the panel says about a session taken with the native agent - an incoming
    /// one from the helper - which displays exist and which is being sent, ready to
    /// offer to switch between them. Screen sharing from a browser has no such
    /// choice, and is left without it.
    /// </summary>
    private static void FillDisplayInfo(ConnectionInfo info, WebRTCController? controller,
        List<DisplayInfo> displays)
    {
        // Only an incoming session gets a display count. Other sessions keep their zero defaults.
        if (info == null || !info.IsIncoming) return;

        info.DisplayCount = displays.Count;
        var activeId = controller?.ActiveDisplayId;
        if (string.IsNullOrEmpty(activeId)) return;

        var index = displays.FindIndex(d => d.Id == activeId);
        // The number is 1-based for the panel. For example, a display found at index 1 shows as 2,
        // and 0 means the active id is not among the current displays.
        info.ActiveDisplayNumber = index >= 0 ? index + 1 : 0;
    }

    /// <summary>Called by a session when which display it is sending has changed, so the
    /// panel moves the highlight without waiting for the next time the session reports.</summary>
    private void RefreshDisplayInfo(string sessionId)
    {
        // This follows the same order as UpdateConnection: displays are read before the lock, then
        // the live entry is changed under it.
        var displays = SafeDisplays();
        lock (_gate)
        {
            // A session the panel no longer lists is not brought back.
            if (!_connections.TryGetValue(sessionId, out var connection)) return;
            _sessions.TryGetValue(sessionId, out var live);
            FillDisplayInfo(connection, live, displays);
        }

        RaiseConnectionsChanged();
    }

    /// <summary>
    /// Allows or refuses a session's people the right to switch between this
    /// computer's displays, and tells the session at once, wherever it is in taking
    /// place.
    /// </summary>
    public void SetDisplaySwitchAllowed(string sessionId, bool allowed)
    {
        WebRTCController? live;
        lock (_gate)
        {
            if (allowed)
                _displayLocked.Remove(sessionId);
            else
                _displayLocked.Add(sessionId);

            _sessions.TryGetValue(sessionId, out live);
            if (_connections.TryGetValue(sessionId, out var connection))
                connection.DisplaySwitchAllowed = allowed;
        }

        // The controller is told outside _gate. A session not started yet picks the lock up from
        // _displayLocked in StartWebRTC.
        if (live != null) live.DisplaySwitchAllowed = allowed;

        AgentLog.Write($"Display switching {(allowed ? "allowed" : "locked")} for session {sessionId}");
        RaiseConnectionsChanged();
    }

    private void RaiseConnectionsChanged()
    {
        // The copy is taken on the calling thread. Handlers then get the list as it was at this
        // moment, and it does not change under them on the UI thread.
        var snapshot = Connections;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            new Action(() => ConnectionsChanged?.Invoke(snapshot)));
    }

    /// <summary>Ends a session from this computer's side.</summary>
    public void EndSession(string sessionId)
    {
        // Sends "end" and takes the entry off the panel. The controller itself is disposed here
        // only through EndWebRTC, when that runs.
        if (string.IsNullOrEmpty(sessionId)) return;
        var end = new JObject { ["type"] = "end", ["sessionId"] = sessionId };
        _ = SendAsync(end.ToString());
        lock (_gate)
        {
            _connections.Remove(sessionId);
        }

        RaiseConnectionsChanged();
    }

    private WebRTCController? GetSession(string sessionId)
    {
        lock (_gate)
        {
            return _sessions.TryGetValue(sessionId, out var controller) ? controller : null;
        }
    }

    private void ShowConsent(string sessionId, string? requesterName)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // This is checked again on the UI thread: a repeated "request" could be queued twice
            // before either prompt was registered.
            lock (_gate)
            {
                if (_prompts.ContainsKey(sessionId) || _sessions.ContainsKey(sessionId))
                    return;
            }

            var window = new ConsentWindow(requesterName);
            // The prompt is removed from _prompts before the answer is sent, so IsIdle is true
            // again and a later request can show a new prompt.
            window.Decided += accepted =>
            {
                lock (_gate)
                {
                    _prompts.Remove(sessionId);
                    if (accepted)
                        _acceptedHere.Add(sessionId);
                }

                var message = new JObject
                {
                    ["type"] = accepted ? "accept" : "reject",
                    ["sessionId"] = sessionId,
                };
                _ = SendAsync(message.ToString());
            };
            // The window is registered before Show, so a ClosePrompt from another thread can
            // already find and dismiss it.
            lock (_gate)
            {
                _prompts[sessionId] = window;
            }

            window.Show();
        }));
    }

    private void ClosePrompt(string sessionId)
    {
        ConsentWindow? window;
        lock (_gate)
        {
            // The entry is taken out under the lock, so when several callers race only one of them
            // dismisses the window.
            if (!_prompts.TryGetValue(sessionId, out window)) return;
            _prompts.Remove(sessionId);
        }

        // Dismiss runs on the UI thread that owns the window.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(window.Dismiss);
    }

    /// <summary>
    /// Allows or refuses control of this computer for one session. Takes effect
    /// at once, and is applied again if it was switched off before the session
    /// had even begun.
    /// </summary>
    public void SetControlAllowed(string sessionId, bool allowed)
    {
        WebRTCController? live;
        lock (_gate)
        {
            // The switch is kept apart from the controller, so it still holds for a session that
            // has not started or that a later report rebuilds.
            if (allowed)
                _controlLocked.Remove(sessionId);
            else
                _controlLocked.Add(sessionId);

            _sessions.TryGetValue(sessionId, out live);
            if (_connections.TryGetValue(sessionId, out var connection))
                connection.ControlAllowed = allowed;
        }

        // Done outside _gate.
        if (live != null) live.ControlAllowed = allowed;

        var state = allowed ? "allowed" : "locked";
        AgentLog.Write("Control " + state + " for session " + sessionId);
        RaiseConnectionsChanged();
    }

    /// <summary>What this computer can do, sent to the portal so a problem with
    /// remote control can be told apart from one with screen sharing, and so
    /// that neither has to be guessed at after the fact. Sent once registered,
    /// and again each time it reconnects.</summary>
    private void SendDiagnostics()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var screens = 0;
                try
                {
                    screens = DisplayManager.GetDisplays()?.Count ?? 0;
                }
                catch
                {
                }

                var diagnostics = new JObject
                {
                    ["type"] = "diagnostics",
                    ["diagnostics"] = new JObject
                    {
                        ["encoder"] = VideoEncoding.DescribeWhenReady(),
                        ["os"] = RuntimeInformation.OSDescription,
                        ["dpi"] = Program.DpiAwarenessResult,
                        ["screens"] = screens,
                        ["agent"] = App.Version,
                    },
                };
                _ = SendAsync(diagnostics.ToString());
                AgentLog.Write($"Reported to the server: {diagnostics["diagnostics"]}");
            }
            catch (Exception ex)
            {
                AgentLog.Write("Could not report diagnostics: " + ex.Message);
            }
        });
    }

    private async void StartWebRTC(string sessionId)
    {
        Console.WriteLine($"[Signaling] StartWebRTC called for {sessionId}");
        // The controller is made before the duplicate check. If the session already exists, this
        // one is dropped without being initialised or sent anywhere.
        var controller = new WebRTCController();
        lock (_gate)
        {
            // Never two connections to one session, even if "accepted" arrives twice.
            if (_sessions.ContainsKey(sessionId)) return;
            _sessions[sessionId] = controller;

            // A switch made for a session before it had begun must still hold once
            // it does: the connection's people are not to be sent control they
            // have been refused, nor switched over to the wrong display.
            if (_controlLocked.Contains(sessionId)) controller.ControlAllowed = false;
            if (_displayLocked.Contains(sessionId)) controller.DisplaySwitchAllowed = false;
        }

        // The handlers are attached after the controller is registered, so RefreshDisplayInfo and
        // EndWebRTC can find it by id.
        controller.DisplayChanged += () => RefreshDisplayInfo(sessionId);

        try
        {
            controller.OnLocalSdpReady += (sdpJson) =>
            {
                Console.WriteLine($"[Signaling] Local SDP ready (answer), sending to server");
                var msg = new JObject
                {
                    ["type"] = "sdp",
                    ["sessionId"] = sessionId,
                    ["sdp"] = JObject.Parse(sdpJson)
                };
                _ = SendAsync(msg.ToString());
            };

            controller.OnLocalIceCandidateReady += (iceJson) =>
            {
                Console.WriteLine($"[Signaling] Local ICE candidate ready, sending to server");
                var msg = new JObject
                {
                    ["type"] = "ice",
                    ["sessionId"] = sessionId,
                    ["candidate"] = JObject.Parse(iceJson)
                };
                _ = SendAsync(msg.ToString());
            };

            controller.OnConnectionClosed += () =>
            {
                Console.WriteLine($"[Signaling] WebRTC connection closed for {sessionId}");
                EndWebRTC(sessionId);
            };

            Console.WriteLine($"[Signaling] Calling InitializeAsync...");
            await controller.InitializeAsync();
            Console.WriteLine($"[Signaling] Native agent initialized. Creating offer...");

            var offerJson = await controller.CreateOfferAsync();
            var offerMsg = new JObject
            {
                ["type"] = "sdp",
                ["sessionId"] = sessionId,
                ["sdp"] = JObject.Parse(offerJson)
            };
            // Sent only after InitializeAsync and CreateOfferAsync both succeed. Any failure is
            // reported as "session-failed" at the "start" stage, and the session is ended.
            _ = SendAsync(offerMsg.ToString());
            Console.WriteLine($"[Signaling] Offer sent to requester.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Signaling] StartWebRTC FAILED: {ex.GetType().Name}: {ex.Message}");
            Console.WriteLine(ex.StackTrace);
            AgentLog.Write($"StartWebRTC Error: {ex}");
            try
            {
                // Reported, not only logged, so a support agent can see that the
                // screen failed to start - and where - without asking the person
                // who has the machine in front of them.
                var report = new JObject
                {
                    ["type"] = "session-failed",
                    ["sessionId"] = sessionId,
                    ["stage"] = "start",
                    ["reason"] = ex.GetType().Name + ": " + ex.Message,
                };
                _ = SendAsync(report.ToString());
            }
            catch
            {
            }

            // The session's entry is freed, so a later "accepted" for the same id could start it
            // again.
            EndWebRTC(sessionId);
        }
    }

    private void EndWebRTC(string sessionId)
    {
        WebRTCController? controller;
        lock (_gate)
        {
            // The entry is removed under the lock, so when the server "end", OnConnectionClosed
            // and Disconnect race, the controller is disposed only once.
            if (!_sessions.TryGetValue(sessionId, out controller)) return;
            _sessions.Remove(sessionId);
        }

        // Dispose runs outside _gate.
        controller.Dispose();
    }

    public void Disconnect()
    {
        List<string> sessions;
        lock (_gate)
        {
            // Both lists are gathered into one, because a session can have a prompt, a controller,
            // or, for a moment, both.
            sessions = _sessions.Keys.Concat(_prompts.Keys).Distinct().ToList();
        }

        foreach (var sessionId in sessions)
        {
            ClosePrompt(sessionId);
            EndWebRTC(sessionId);
        }

        _cts.Cancel();
        // Cancelling first and then releasing lets a RunAsync parked on _wake leave at once,
        // rather than only when the token reaches it.
        _wake.Release();
        try
        {
            if (_ws != null && _ws.State == WebSocketState.Open)
            {
                // The close handshake is given at most two seconds, so shutting down does not hang
                // on an unresponsive server.
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(2000);
            }
        }
        catch
        {
        }
    }
}
