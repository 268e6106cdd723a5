using IxriTro.Streaming;
using SIPSorceryMedia.Abstractions;

namespace IxriTro.Tests;

public class VideoEncodingTests : DataDirTest
{
    [Fact]
    public void Without_an_ffmpeg_folder_the_screen_is_encoded_as_VP8()
    {
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "ffmpeg")));
        Assert.StartsWith("VP8", VideoEncoding.DescribeWhenReady());

        using var encoder = VideoEncoding.CreateEncoder(64, 32);
        Assert.Equal(VideoCodecsEnum.VP8, encoder.Codec);
        var bgra = new byte[64 * 32 * 4];
        Array.Fill(bgra, (byte)200);
        Assert.NotEmpty(encoder.Encode(64, 32, bgra));
    }
}
