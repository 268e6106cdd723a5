// Stand-in for the VP8 encoder of the SIPSorceryMedia.Encoders package (not served here, and no VP8
// encoder is): it keeps the agent's VP8 fallback path running, but what it returns is a digest of
// the frame, not VP8 that a viewer could decode.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

/// <summary>Turns each BGRA frame into a short payload computed from it; never empty.</summary>
public sealed class VpxVideoEncoder : IDisposable
{
    private bool _keyFrameRequested = true;

    /// <summary>
    /// Returns 9 bytes: 1 for a key frame (the first, or one forced) and 0 otherwise, the width and
    /// height as 16-bit values, and a 32-bit FNV-1a hash of the pixels.
    /// </summary>
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        var hash = 2166136261;
        foreach (var b in sample) hash = (hash ^ b) * 16777619;
        var payload = new byte[9];
        payload[0] = (byte)(_keyFrameRequested ? 1 : 0);
        BitConverter.TryWriteBytes(payload.AsSpan(1), (ushort)width);
        BitConverter.TryWriteBytes(payload.AsSpan(3), (ushort)height);
        BitConverter.TryWriteBytes(payload.AsSpan(5), hash);
        _keyFrameRequested = false;
        return payload;
    }

    /// <summary>Marks the next frame as a key frame.</summary>
    public void ForceKeyFrame() => _keyFrameRequested = true;

    /// <summary>Nothing to free: the stand-in holds no native state.</summary>
    public void Dispose() { }
}
