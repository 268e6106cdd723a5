using IxriTro.Displays;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.FFmpeg;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace IxriTro.Streaming;

/// <summary>
/// Capturing the screen is the expensive bit, so it is done once per screen being watched, no matter how
/// many people are watching it.
/// </summary>
/// <remarks>
/// Each screen gets one capture thread and one encoder, and every encoded frame is handed to all of
/// that screen's viewers.
/// </remarks>
public static class ScreenStreamHub
{
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, DisplayStream> Streams = new Dictionary<string, DisplayStream>();

    /// <summary>Start streaming a screen to somebody. Keep the returned subscription to stop.</summary>
    /// <param name="onFrame">Called on the capture thread for every encoded frame. Must not block for long.</param>
    public static IDisposable Subscribe(string displayId, Action<uint, byte[]> onFrame)
    {
        DisplayStream stream;
        lock (Gate)
        {
            // The first viewer of a screen creates its stream, and later viewers share it.
            if (!Streams.TryGetValue(displayId, out stream!))
            {
                stream = new DisplayStream(displayId);
                Streams[displayId] = stream;
            }
            stream.Add(onFrame);
        }
        return new Subscription(() =>
        {
            lock (Gate)
            {
                // Only the stream that is still registered is removed. If a newer stream for the
                // same id replaced it, that stream is left alone.
                if (stream.Remove(onFrame) && Streams.TryGetValue(displayId, out var current) && ReferenceEquals(current, stream))
                {
                    Streams.Remove(displayId);
                }
            }
        });
    }

    /// <summary>Send the next frame as a key frame, so a viewer whose decoder has lost the thread can join in.</summary>
    public static void RequestKeyFrame(string displayId)
    {
        lock (Gate)
        {
            if (Streams.TryGetValue(displayId, out var stream))
            {
                stream.RequestKeyFrame();
            }
        }
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;
        public Subscription(Action dispose) { _dispose = dispose; }
        /// <summary>
        /// Exchange makes Dispose run the removal at most once, even if it is called twice or from
        /// two threads.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref _dispose, null)?.Invoke(); }
    }

    private sealed class DisplayStream
    {
        /// <remarks>
        /// Screens wider than this are scaled down before encoding.
        /// </remarks>
        private const int MaxCaptureWidth = 4096;
        private const int TargetFps = 15;
        /// <summary>
        /// 1000 / 15 = 66 ms per frame, using integer division.
        /// </summary>
        private const int FrameIntervalMs = 1000 / TargetFps;
        private const int KeyFrameIntervalMs = 3000;
        /// <summary>RTP video timestamps are in 90 kHz ticks.</summary>
        private const int VideoClockRate = 90000;

        private readonly string _displayId;
        private readonly List<Action<uint, byte[]>> _sinks = new List<Action<uint, byte[]>>();
        /// <summary>
        /// Set from viewer threads and cleared on the capture thread. A request that lands during
        /// an encode still applies to a later frame.
        /// </summary>
        private volatile bool _keyFrameRequested;
        private volatile bool _running;
        /// <summary>
        /// Only the capture thread touches this. It limits the missing-screen warning to once per
        /// stream.
        /// </summary>
        private bool _warnedMissingDisplay;

        public DisplayStream(string displayId)
        {
            _displayId = displayId;
        }

        public void Add(Action<uint, byte[]> sink)
        {
            lock (_sinks)
            {
                _sinks.Add(sink);
                // A viewer who sat down later than the rest has to be able to pick up the picture immediately.
                _keyFrameRequested = true;
                // A stream already running keeps its single capture thread. Only the first Add
                // starts one.
                if (_running) return;
                _running = true;
            }
            var thread = new Thread(CaptureLoop) { IsBackground = true, Name = "ScreenCapture " + _displayId };
            thread.Start();
            AgentLog.Write("[Capture] Started streaming " + _displayId);
        }

        public bool Remove(Action<uint, byte[]> sink)
        {
            lock (_sinks)
            {
                _sinks.Remove(sink);
                if (_sinks.Count > 0) return false;
                // Clearing this ends CaptureLoop after its current frame. That stream then leaves
                // the dictionary, and a later viewer gets a new one.
                _running = false;
                return true;
            }
        }

        public void RequestKeyFrame()
        {
            _keyFrameRequested = true;
        }

        private DisplayInfo? GetDisplay()
        {
            var displays = DisplayManager.GetDisplays();
            var found = displays.FirstOrDefault(d => d.Id == _displayId);
            if (found != null) return found;
            if (!_warnedMissingDisplay)
            {
                _warnedMissingDisplay = true;
                AgentLog.Write("[Capture] No screen with id " + _displayId + "; showing the primary instead. Screens: " +
                    string.Join(", ", displays.Select(d => d.Id)));
            }
            // A screen id that is unknown falls back to the primary screen, then to any screen.
            // With no screens at all this is null.
            return displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
        }

        private void CaptureLoop()
        {
            var clock = Stopwatch.StartNew();
            ScreenEncoder? encoder = null;
            var encoderWidth = 0;
            var encoderHeight = 0;
            var timestamp = 0U;
            long lastTimestampMs = -1;
            long lastKeyFrameMs = 0;
            var produced = 0;

            while (_running)
            {
                var frameStart = clock.ElapsedMilliseconds;
                try
                {
                    var frame = ScreenCapturer.CaptureFrame(GetDisplay(), MaxCaptureWidth);
                    if (frame != null)
                    {
                        // A change in resolution, such as a screen rotated or a scale changed,
                        // needs a fresh encoder sized for the new frames.
                        if (encoder == null || frame.Width != encoderWidth || frame.Height != encoderHeight)
                        {
                            encoder?.Dispose();
                            // A new encoder starts with a key frame, so no extra one is needed.
                            encoder = VideoEncoding.CreateEncoder(frame.Width, frame.Height);
                            encoderWidth = frame.Width;
                            encoderHeight = frame.Height;
                            _keyFrameRequested = false;
                            lastKeyFrameMs = frameStart;
                        }
                        else if (_keyFrameRequested || frameStart - lastKeyFrameMs >= KeyFrameIntervalMs)
                        {
                            _keyFrameRequested = false;
                            encoder.ForceKeyFrame();
                            lastKeyFrameMs = frameStart;
                        }

                        byte[]? payload = encoder.Encode(frame.Width, frame.Height, frame.Bgra);
                        if (payload != null && payload.Length > 0)
                        {
                            // The timestamp is the gap to the previous sent frame, in 90 kHz
                            // ticks. For example, a 66 ms gap gives 66 * 90000 / 1000 = 5940. The
                            // first frame uses 6000, and the minimum is 1 so two frames never
                            // share a tick.
                            timestamp = lastTimestampMs < 0
                                ? 6000U
                                : (uint)Math.Max(1, (frameStart - lastTimestampMs) * VideoClockRate / 1000);
                            Action<uint, byte[]>[] sinks;
                            // The copy lets viewers join or leave while frames are being sent,
                            // without holding the lock during the sends.
                            lock (_sinks) sinks = _sinks.ToArray();
                            foreach (var send in sinks)
                            {
                                // Each viewer's failure is caught on its own, so one broken viewer
                                // does not stop the others from getting the frame.
                                try { send(timestamp, payload); }
                                catch (Exception ex) { AgentLog.Write("[Capture] Send to viewer failed: " + ex.Message); }
                            }
                            lastTimestampMs = frameStart;
                            produced++;
                            // Logs the first 3 frames, then every 150th, which is about every 10 s
                            // at 15 fps.
                            if (produced <= 3 || produced % 150 == 0)
                            {
                                AgentLog.Write("[Capture] " + _displayId + " " + encoder.Codec + " frame #" + produced + " " +
                                    frame.Width + "x" + frame.Height + ", " + payload.Length + " bytes, " +
                                    (clock.ElapsedMilliseconds - frameStart) + " ms, viewers=" + sinks.Length);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AgentLog.Write("[Capture] Error: " + ex.Message);
                }
                // Sleeps only for what is left of the 66 ms. A slow frame starts the next one at
                // once, with no catch-up burst.
                var remaining = FrameIntervalMs - (int)(clock.ElapsedMilliseconds - frameStart);
                if (remaining > 0)
                {
                    Thread.Sleep(remaining);
                }
            }
            // The encoder belongs to this thread and is freed only after the loop has stopped
            // using it.
            encoder?.Dispose();
            AgentLog.Write("[Capture] Stopped streaming " + _displayId);
        }
    }
}

/// <summary>
/// Chooses and prepares the encoder behind the screen stream.
/// </summary>
/// <example>
/// <code>
/// VideoEncoding.WarmUp();                       // probe the encoders now, while nothing is waiting
/// using var encoder = VideoEncoding.CreateEncoder(frame.Width, frame.Height);
/// byte[] encoded = encoder.Encode(frame.Width, frame.Height, frame.Bgra);
/// </code>
/// </example>
/// <remarks>
/// H.264 when one is usable on this machine, VP8 otherwise. The choice is made once, the first time
/// it is needed, and never changes afterwards.
/// </remarks>
public static class VideoEncoding
{
    private const int ProbeWidth = 640;
    private const int ProbeHeight = 360;
    private const int ProbeFrames = 12;

    /// <summary>
    /// Encoders are tried in this order, so the GPU encoder comes before OpenH264.
    /// </summary>
    private static readonly string[] H264Encoders = { "h264_nvenc", "libopenh264" };
    /// <summary>
    /// This reflects on a private SIPSorcery field. If it is not found, the field is null and
    /// pinning is skipped quietly.
    /// </summary>
    private static readonly FieldInfo? NegotiatedPixFmtField =
        typeof(FFmpegVideoEncoder).GetField("_negotiatedPixFmt", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Controlling a PC needs each frame out of the encoder at once, so the encoders are asked for
    /// no B-frames and no added delay.
    /// </summary>
    private static readonly Dictionary<string, string> LowLatencyOptions = new()
    {
        { "bf", "0" },
        { "zerolatency", "1" },
        { "delay", "0" },
    };

    private static readonly object Gate = new object();

    private static bool _probed;
    private static H264Choice? _choice;

    public sealed class H264Choice
    {
        public string Name { get; }
        public Dictionary<string, string>? Options { get; }
        internal H264Choice(string name, Dictionary<string, string>? options) { Name = name; Options = options; }
        public override string ToString() => Options == null ? Name + " (default settings)" : Name;
    }

    /// <summary>
    /// Sets the encoder's negotiated pixel format to yuv420p.
    /// </summary>
    internal static void PinYuv420p(FFmpegVideoEncoder encoder)
    {
        NegotiatedPixFmtField?.SetValue(encoder, FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P);
    }

    private static string LibPath => Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    /// <summary>
    /// The codec the screen is encoded with: H.264 when a usable encoder was found, VP8 otherwise.
    /// </summary>
    public static VideoCodecsEnum Codec =>
        Choice != null ? VideoCodecsEnum.H264 : VideoCodecsEnum.VP8;

    /// <summary>Find out which encoder will be used, on a background thread, so the first caller is not kept waiting.</summary>
    public static void WarmUp()
    {
        _ = Task.Run(() => _ = Choice);
    }

    /// <summary>What the agent decided it can encode with, for the log. Blocks until the probe has run.</summary>
    public static string DescribeWhenReady()
    {
        var choice = Choice;
        return choice == null ? "VP8 (no H.264 encoder on this PC)" : "H.264 via " + choice;
    }

    private static H264Choice? Choice
    {
        get
        {
            lock (Gate)
            {
                // The probe runs once per process, and a failed probe is remembered too. Later
                // callers wait on the lock until it finishes.
                if (_probed) return _choice;
                _probed = true;
                // Without FFmpeg there is no H.264 probe, and the choice stays VP8.
                _choice = LoadFFmpeg() ? ProbeH264() : null;
                AgentLog.Write(_choice != null
                    ? "[Encoder] Screen codec: H.264 via " + _choice
                    : "[Encoder] No working H.264 encoder; falling back to VP8 (screen text will be softer).");
                return _choice;
            }
        }
    }

    // ---------------------------------------------------------------- FFmpeg

    /// <summary>
    /// Loads the FFmpeg libraries from the "ffmpeg" folder beside the agent.
    /// </summary>
    /// <remarks>
    /// The full SIPSorcery initialisation is tried first. If it fails, the FFmpeg bindings are loaded
    /// directly and SIPSorcery is told that registration has already been done.
    /// </remarks>
    private static bool LoadFFmpeg()
    {
        if (!Directory.Exists(LibPath))
        {
            AgentLog.Write("[Encoder] FFmpeg folder missing at " + LibPath + ".");
            return false;
        }

        try
        {
            // Success here means SIPSorcery did its own registration, so the manual path below is
            // skipped.
            FFmpegInit.Initialise(FfmpegLogLevelEnum.AV_LOG_FATAL, LibPath);
            return true;
        }
        catch (Exception ex) { AgentLog.Write("[Encoder] Full FFmpeg init unavailable (" + FirstLine(ex.Message) + "); using encode-only init."); }

        try
        {
            FFmpeg.AutoGen.ffmpeg.RootPath = LibPath;
            // A missing export fails here, during loading, rather than later in the middle of an
            // encode.
            FFmpeg.AutoGen.DynamicallyLoadedBindings.ThrowErrorIfFunctionNotFound = true;
            FFmpeg.AutoGen.DynamicallyLoadedBindings.Initialize();
            var version = FFmpeg.AutoGen.ffmpeg.av_version_info();

            // Mark FFmpegInit as registered, so it does not try to load the libraries again.
            var registered = typeof(FFmpegInit).GetField("registered", BindingFlags.Static | BindingFlags.NonPublic);
            // Without the flag, SIPSorcery would try to load FFmpeg again and could fail, so VP8
            // is used instead.
            if (registered == null)
            {
                AgentLog.Write("[Encoder] FFmpeg registration flag not found; falling back to VP8.");
                return false;
            }
            registered.SetValue(null, true);
            FFmpeg.AutoGen.ffmpeg.av_log_set_level(FFmpeg.AutoGen.ffmpeg.AV_LOG_FATAL);

            AgentLog.Write("[Encoder] FFmpeg " + version + " loaded (encode only).");
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Write("[Encoder] FFmpeg could not be loaded: " + FirstLine(ex.Message));
            return false;
        }
    }

    private static string FirstLine(string message) => message.Split('\r', '\n')[0].Trim();

    /// <summary>
    /// Picks the first H.264 encoder that produces output on this machine, trying the GPU encoder
    /// before OpenH264, and the low-latency options before the encoder's defaults.
    /// </summary>
    private static H264Choice? ProbeH264()
    {
        foreach (var name in H264Encoders)
        {
            // For each encoder, the low-latency options are tried first and then the defaults
            // (null), before moving to the next encoder.
            foreach (var options in new Dictionary<string, string>?[] { LowLatencyOptions, null })
                if (CanEncode(name, options))
                {
                    if (options == null) AgentLog.Write("[Encoder] " + name + " rejected the low-latency options; using its defaults.");
                    return new H264Choice(name, options);
                }
        }
        return null;
    }

    /// <summary>
    /// Encodes a few frames and requires at least one to come back non-empty.
    /// </summary>
    private static bool CanEncode(string name, Dictionary<string, string>? options)
    {
        try
        {
            using var encoder = new FFmpegVideoEncoder(null);
            if (!encoder.SetCodec(FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_H264, name, options)) return false;
            PinYuv420p(encoder);
            encoder.SetBitrate(2_000_000, null, null, 4_000_000);
            var bgra = new byte[ProbeWidth * ProbeHeight * 4];

            for (var frame = 0; frame < ProbeFrames; frame++)
            {
                for (var i = 0; i < bgra.Length; i += 4)
                {
                    // Only the blue channel changes, and by 37 per frame, so the encoder never
                    // gets identical frames it could skip.
                    bgra[i] = (byte)((i / 4 + frame * 37) % 251);
                }
                var encoded = encoder.EncodeVideo(ProbeWidth, ProbeHeight, bgra,
                    VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264);
                // One non-empty output within 12 frames is enough to pass. An encoder that buffers
                // longer than that fails.
                if (encoded != null && encoded.Length > 0) return true;
            }
            AgentLog.Write("[Encoder] " + name + " produced nothing in " + ProbeFrames + " frames (too much buffering to control a PC through).");
            return false;
        }
        catch (Exception ex)
        {
            AgentLog.Write("[Encoder] " + name + " unusable on this PC: " + FirstLine(ex.Message));
            return false;
        }
    }

    // ---------------------------------------------------------------- per stream

    /// <summary>Builds the encoder one capture thread keeps for the whole of its stream.</summary>
    public static ScreenEncoder CreateEncoder(int width, int height) => new ScreenEncoder(Choice, width, height);
}

/// <summary>One encoder per capture thread. Not safe for concurrent use.</summary>
public sealed class ScreenEncoder : IDisposable
{
    /// <remarks>
    /// The H.264 bitrate scales with the screen's area from <see cref="BitrateAt1080p"/> and is kept
    /// between these bounds.
    /// </remarks>
    private const long MinBitrate = 2_000_000;
    private const long MaxBitrate = 12_000_000;

    /// <summary>The bitrate for a display of exactly 1920x1080.</summary>
    private static double BitrateAt1080p
    {
        get
        {
            return double.TryParse(Environment.GetEnvironmentVariable("IXRETO_AGENT_BITRATE_1080P"),
                       System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bits)
                   && bits >= 250_000
                ? bits
                : 3_000_000;
        }
    }

    private readonly FFmpegVideoEncoder? _h264;
    private readonly VpxVideoEncoder? _vp8;

    public VideoCodecsEnum Codec { get; }

    internal ScreenEncoder(VideoEncoding.H264Choice? choice, int width, int height)
    {
        if (choice != null)
        {
            _h264 = new FFmpegVideoEncoder();
            _h264.SetCodec(FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_H264, choice.Name, choice.Options);
            VideoEncoding.PinYuv420p(_h264);
            // Scales by screen area. For example, at the default 3,000,000, 2560x1440 gives 3e6 *
            // 3686400 / 2073600 ≈ 5,333,333, and 1280x720 gives 1,333,333, which is raised to
            // 2,000,000.
            var bitrate = (long)(BitrateAt1080p * width * height / (1920.0 * 1080.0));
            bitrate = Math.Max(MinBitrate, Math.Min(MaxBitrate, bitrate));
            // The peak is twice the target but capped at 12,000,000. A 3840x2160 screen gives
            // 12,000,000 for both.
            _h264.SetBitrate(bitrate, null, null, Math.Min(MaxBitrate, bitrate * 2));
            Codec = VideoCodecsEnum.H264;
        }
        else
        {
            _vp8 = new VpxVideoEncoder();
            Codec = VideoCodecsEnum.VP8;
        }
    }

    public byte[] Encode(int width, int height, byte[] bgra)
    {
        // Exactly one of the two encoders exists, decided in the constructor.
        return _h264 != null
            ? _h264.EncodeVideo(width, height, bgra, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264)
            : _vp8!.EncodeVideo(width, height, bgra, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
    }

    public void ForceKeyFrame()
    {
        _h264?.ForceKeyFrame();
        _vp8?.ForceKeyFrame();
    }

    public void Dispose()
    {
        _h264?.Dispose();
        _vp8?.Dispose();
    }
}
