// Replacement for the VP8 encoder of the SIPSorceryMedia.Encoders package (not served here), under
// that package's name, written on top of Sdcb.SimdCodecs.Webp 2.0.0: each frame is encoded as lossy
// WebP, and the VP8 key frame inside it is what is sent. Key frames only.
using System.Buffers.Binary;
using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Webp;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

/// <summary>Turns each BGRA frame into a VP8 key frame, as RTP's VP8 payload carries it.</summary>
public sealed class VpxVideoEncoder : IDisposable
{
    /// <remarks>
    /// GDI leaves the capture's alpha bytes at 0; Exact keeps the colour under them, which the
    /// encoder would otherwise replace as invisible. The alpha plane itself is not sent.
    /// </remarks>
    private static readonly WebpLossyEncodeOptions Options = new() { Quality = 75, Effort = 0, Exact = true };

    /// <summary>
    /// Encodes the frame as a WebP file and returns the payload of its <c>VP8 </c> chunk. The chunks
    /// (4-byte id, 32-bit little-endian size, data padded to an even length) start after the 12-byte
    /// RIFF/WEBP header; a <c>VP8X</c> or <c>ALPH</c> chunk may come first.
    /// </summary>
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        var file = WebpEncoder.EncodeLossy(sample, width, height, PixelFormat.Bgra32, Options, width * 4);
        for (var at = 12; at + 8 <= file.Length;)
        {
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at + 4));
            if (file.AsSpan(at, 4).SequenceEqual("VP8 "u8)) return file.AsSpan(at + 8, size).ToArray();
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("The WebP encoder wrote no VP8 chunk.");
    }

    /// <summary>Nothing to do: every frame is already a key frame.</summary>
    public void ForceKeyFrame() { }

    /// <summary>Nothing to free: the encoder holds no native state.</summary>
    public void Dispose() { }
}
