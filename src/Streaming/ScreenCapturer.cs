// PLACEHOLDER (issue 4): replaced by the real implementation.
using IxriTro.Displays;

namespace IxriTro.Streaming;

public sealed class CapturedFrame
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Bgra { get; init; } = Array.Empty<byte>();
}

public static class ScreenCapturer
{
    public static CapturedFrame? CaptureFrame(DisplayInfo? display, int maxWidth) => throw new NotImplementedException();
}
