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
        var frame = encoder.Encode(64, 32, bgra);
        // A VP8 key frame (RFC 6386, 9.1): the frame tag's lowest bit 0, the start code, then the
        // width and height, 14 bits each, little-endian.
        Assert.Equal(0, frame[0] & 1);
        Assert.Equal(new byte[] { 0x9d, 0x01, 0x2a }, frame[3..6]);
        Assert.Equal(64, BitConverter.ToUInt16(frame, 6) & 0x3fff);
        Assert.Equal(32, BitConverter.ToUInt16(frame, 8) & 0x3fff);
    }
}
