// PLACEHOLDER (issue 3): replaced by the real implementation.
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public enum FfmpegLogLevelEnum { AV_LOG_FATAL }

public static class FFmpegInit
{
    private static bool registered;
    public static void Initialise(FfmpegLogLevelEnum level, string libPath) => throw new NotImplementedException();
}

public sealed class FFmpegVideoEncoder : IDisposable
{
    private AVPixelFormat _negotiatedPixFmt;
    public FFmpegVideoEncoder(Dictionary<string, string>? options = null) => throw new NotImplementedException();
    public bool SetCodec(AVCodecID codecID, string encoderName, Dictionary<string, string>? options) => throw new NotImplementedException();
    public void SetBitrate(long avgBitrate, long? toleranceBitrate, long? minBitrate, long? maxBitrate) => throw new NotImplementedException();
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec) => throw new NotImplementedException();
    public void ForceKeyFrame() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
