// Replacement for the SIPSorceryMedia.FFmpeg package (not served here): the FFmpeg start-up and the
// video encoder that the agent uses, under the names that package gives them, written on top of
// FFmpeg.AutoGen 7.1.1. The FFmpeg libraries themselves ship in the "ffmpeg" folder beside the agent.
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

/// <summary>How much FFmpeg writes to its own log; the values are FFmpeg's.</summary>
public enum FfmpegLogLevelEnum
{
    AV_LOG_FATAL = ffmpeg.AV_LOG_FATAL,
}

/// <summary>Loads the FFmpeg libraries once per process.</summary>
public static class FFmpegInit
{
    private static readonly object Gate = new();
    /// <summary>True once the libraries are loaded. VideoEncoding sets it by reflection when it loads them itself.</summary>
    private static bool registered;

    /// <summary>Loads FFmpeg from <paramref name="libPath"/> and sets its log level. Throws when a library is missing.</summary>
    public static void Initialise(FfmpegLogLevelEnum level, string libPath)
    {
        lock (Gate)
        {
            if (registered) return;
            ffmpeg.RootPath = libPath;
            DynamicallyLoadedBindings.Initialize();
            // The bindings load each library on its first call, so every library the encoder needs
            // is touched here: a missing one fails now rather than in the middle of an encode.
            ffmpeg.av_log_set_level((int)level);
            _ = ffmpeg.avcodec_version();
            _ = ffmpeg.swscale_version();
            registered = true;
        }
    }
}

/// <summary>
/// Encodes BGRA frames with one FFmpeg encoder chosen by name. Not safe for concurrent use.
/// </summary>
/// <remarks>
/// The codec context is sized for the frames, which <see cref="SetCodec"/> does not know yet, so
/// SetCodec proves the encoder opens at a small trial size and <see cref="EncodeVideo"/> (re)opens
/// it at the real size, and again whenever the size, the pixel format or the bitrate changes.
/// </remarks>
public sealed unsafe class FFmpegVideoEncoder : IDisposable
{
    private const int TrialWidth = 320;
    private const int TrialHeight = 180;
    /// <summary>The agent sends about this many frames a second; the rate control budgets by it.</summary>
    private const int FrameRate = 15;

    private readonly Dictionary<string, string>? _defaultOptions;
    private Dictionary<string, string> _options = new();
    /// <summary>The layout the frames are converted to. VideoEncoding pins it to yuv420p by reflection.</summary>
    private AVPixelFormat _negotiatedPixFmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
    private AVCodec* _codec;
    private AVCodecContext* _context;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private SwsContext* _scaler;
    private long _avgBitrate, _maxBitrate, _minBitrate, _toleranceBitrate;
    private long _pts;
    private bool _keyFrameRequested;

    /// <param name="options">Encoder options applied to whichever codec is set; SetCodec's own options win over these.</param>
    public FFmpegVideoEncoder(Dictionary<string, string>? options = null)
    {
        _defaultOptions = options;
    }

    /// <summary>
    /// Chooses the encoder <paramref name="encoderName"/> with the given options (context or private
    /// options, e.g. bf, zerolatency). False when no such encoder exists, it is not for
    /// <paramref name="codecID"/>, it rejects an option, or it will not open.
    /// </summary>
    public bool SetCodec(AVCodecID codecID, string encoderName, Dictionary<string, string>? options)
    {
        Close();
        var codec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (codec == null || codec->id != codecID) return false;
        _codec = codec;
        _options = _defaultOptions != null ? new Dictionary<string, string>(_defaultOptions) : new Dictionary<string, string>();
        if (options != null)
            foreach (var option in options) _options[option.Key] = option.Value;
        if (Open(TrialWidth, TrialHeight, out _)) return true;
        _codec = null;
        return false;
    }

    /// <summary>Sets the target and the peak bitrate (bits per second, null for the encoder's default); applies from the next frame.</summary>
    public void SetBitrate(long avgBitrate, long? toleranceBitrate, long? minBitrate, long? maxBitrate)
    {
        _avgBitrate = avgBitrate;
        _toleranceBitrate = toleranceBitrate ?? 0;
        _minBitrate = minBitrate ?? 0;
        _maxBitrate = maxBitrate ?? 0;
        // The rate control is fixed when a context opens, so the next frame opens a fresh one.
        Close();
    }

    /// <summary>
    /// Encodes one frame and returns what the encoder gave back (H.264 Annex B for an H.264 encoder),
    /// which is empty while the encoder holds frames back.
    /// </summary>
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        if (_codec == null) throw new InvalidOperationException("No encoder has been set.");
        if (sample.Length < width * height * 4) throw new ArgumentException("The frame holds fewer than " + width + "x" + height + " BGRA pixels.", nameof(sample));
        if (_context == null || _context->width != width || _context->height != height || _context->pix_fmt != _negotiatedPixFmt)
        {
            // A new context starts with a key frame, so a pending request is met by it.
            if (!Open(width, height, out var error)) throw new InvalidOperationException("The encoder will not open at " + width + "x" + height + ": " + error);
            _keyFrameRequested = false;
        }

        // The encoder may still hold a reference to the last frame's buffers.
        Check(ffmpeg.av_frame_make_writable(_frame), "frame buffer");
        fixed (byte* bgra = sample)
        {
            // sws_scale reads four plane pointers and strides even for a packed source.
            ffmpeg.sws_scale(_scaler, new byte*[] { bgra, null, null, null }, new[] { width * 4, 0, 0, 0 }, 0, height, _frame->data, _frame->linesize);
        }
        _frame->pts = _pts++;
        _frame->pict_type = _keyFrameRequested ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        var sent = ffmpeg.avcodec_send_frame(_context, _frame);
        if (sent != ffmpeg.AVERROR(ffmpeg.EAGAIN)) Check(sent, "send frame");
        if (sent >= 0) _keyFrameRequested = false;

        using var output = new MemoryStream();
        while (true)
        {
            var received = ffmpeg.avcodec_receive_packet(_context, _packet);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
            Check(received, "receive packet");
            output.Write(new ReadOnlySpan<byte>(_packet->data, _packet->size));
            ffmpeg.av_packet_unref(_packet);
        }
        return output.ToArray();
    }

    /// <summary>Makes the next encoded frame a key frame.</summary>
    public void ForceKeyFrame() => _keyFrameRequested = true;

    public void Dispose()
    {
        Close();
        _codec = null;
    }

    /// <summary>Opens a codec context, frame, packet and converter for frames of this size, replacing any open ones.</summary>
    private bool Open(int width, int height, out string error)
    {
        Close();
        _context = ffmpeg.avcodec_alloc_context3(_codec);
        _context->width = width;
        _context->height = height;
        _context->pix_fmt = _negotiatedPixFmt;
        _context->time_base = new AVRational { num = 1, den = FrameRate };
        _context->framerate = new AVRational { num = FrameRate, den = 1 };
        // Key frames come when the caller forces them, not on the encoder's own short default cycle.
        _context->gop_size = FrameRate * 60;
        if (_avgBitrate > 0) _context->bit_rate = _avgBitrate;
        if (_toleranceBitrate > 0) _context->bit_rate_tolerance = (int)Math.Min(int.MaxValue, _toleranceBitrate);
        if (_minBitrate > 0) _context->rc_min_rate = _minBitrate;
        if (_maxBitrate > 0)
        {
            _context->rc_max_rate = _maxBitrate;
            _context->rc_buffer_size = (int)Math.Min(int.MaxValue, _maxBitrate);
        }
        // Where the encoder has it (NVENC), a forced key frame is an IDR that a new viewer can start from.
        ffmpeg.av_opt_set(_context, "forced-idr", "1", ffmpeg.AV_OPT_SEARCH_CHILDREN);
        foreach (var option in _options)
        {
            var set = ffmpeg.av_opt_set(_context, option.Key, option.Value, ffmpeg.AV_OPT_SEARCH_CHILDREN);
            if (set < 0) return Fail("option " + option.Key + "=" + option.Value + ": " + Describe(set), out error);
        }
        var opened = ffmpeg.avcodec_open2(_context, _codec, null);
        if (opened < 0) return Fail(Describe(opened), out error);

        _frame = ffmpeg.av_frame_alloc();
        _frame->format = (int)_negotiatedPixFmt;
        _frame->width = width;
        _frame->height = height;
        var buffer = ffmpeg.av_frame_get_buffer(_frame, 0);
        if (buffer < 0) return Fail("frame buffer: " + Describe(buffer), out error);
        _packet = ffmpeg.av_packet_alloc();
        _scaler = ffmpeg.sws_getContext(width, height, AVPixelFormat.AV_PIX_FMT_BGRA, width, height, _negotiatedPixFmt,
            ffmpeg.SWS_BILINEAR, null, null, null);
        if (_scaler == null) return Fail("no converter from BGRA to " + _negotiatedPixFmt, out error);
        _pts = 0;
        error = "";
        return true;
    }

    private bool Fail(string reason, out string error)
    {
        Close();
        error = reason;
        return false;
    }

    /// <summary>Frees the open context and everything sized with it; the chosen codec stays.</summary>
    private void Close()
    {
        if (_scaler != null) { ffmpeg.sws_freeContext(_scaler); _scaler = null; }
        if (_packet != null) { var packet = _packet; ffmpeg.av_packet_free(&packet); _packet = null; }
        if (_frame != null) { var frame = _frame; ffmpeg.av_frame_free(&frame); _frame = null; }
        if (_context != null) { var context = _context; ffmpeg.avcodec_free_context(&context); _context = null; }
    }

    private static void Check(int result, string step)
    {
        if (result < 0) throw new InvalidOperationException("FFmpeg " + step + " failed: " + Describe(result));
    }

    private static string Describe(int error)
    {
        var text = stackalloc byte[256];
        return ffmpeg.av_strerror(error, text, 256) == 0 ? Marshal.PtrToStringAnsi((IntPtr)text) ?? "" : "error " + error;
    }
}
