// PLACEHOLDER (issue 3): replaced by the real implementation.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public sealed class VpxVideoEncoder : IDisposable
{
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec) => throw new NotImplementedException();
    public void ForceKeyFrame() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
