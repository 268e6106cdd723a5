using IxriTro.Streaming;
using IxriTro.WebRTC;
using Newtonsoft.Json.Linq;

namespace IxriTro.Tests;

public class WebRTCControllerTests : DataDirTest
{
    private static async Task<WebRTCController> Started()
    {
        var controller = new WebRTCController();
        await controller.InitializeAsync();
        return controller;
    }

    private static string Description(string type, string sdp) => new JObject { ["type"] = type, ["sdp"] = sdp }.ToString();

    [Fact]
    public async Task The_offer_sends_the_chosen_codec_and_carries_the_data_channel()
    {
        using var controller = await Started();

        var offer = JObject.Parse(await controller.CreateOfferAsync());

        Assert.Equal("offer", (string?)offer["type"]);
        var sdp = (string)offer["sdp"]!;
        Assert.Contains("m=video", sdp);
        Assert.Contains(" " + VideoEncoding.Codec + "/90000", sdp);
        Assert.Contains("a=sendonly", sdp);
        Assert.Contains("m=application 9 UDP/DTLS/SCTP webrtc-datachannel", sdp);
    }

    [Fact]
    public async Task Only_an_offer_from_the_viewer_is_answered_through_OnLocalSdpReady()
    {
        using var controller = await Started();
        var sent = new List<string>();
        controller.OnLocalSdpReady += sent.Add;
        var closed = 0;
        controller.OnConnectionClosed += () => closed++;

        // The viewer's answer to this side's offer is taken without a reply...
        var offer = JObject.Parse(await controller.CreateOfferAsync());
        await controller.SetRemoteDescriptionAsync(Description("answer", (string)offer["sdp"]!));
        Assert.Empty(sent);

        // ...and a later offer of the viewer's (renegotiating) is answered.
        await controller.SetRemoteDescriptionAsync(Description("offer", (string)offer["sdp"]!));
        var answer = JObject.Parse(Assert.Single(sent));
        Assert.Equal("answer", (string?)answer["type"]);
        Assert.Contains(" " + VideoEncoding.Codec + "/90000", (string)answer["sdp"]!);

        // Ending the session from this side is no report of a lost connection.
        controller.Dispose();
        Assert.Equal(0, closed);
    }

    [Fact]
    public void The_portals_ice_servers_take_urls_as_a_string_or_a_list()
    {
        IceServers.Apply(JArray.Parse("""
            [{ "urls": "stun:stun.example:3478" },
             { "urls": ["turn:turn.example:3478?transport=udp", "turns:turn.example:443"], "username": "u", "credential": "p" }]
            """));
        var servers = IceServers.Current;
        IceServers.Apply(null);

        Assert.Equal(new[] { "stun:stun.example:3478", "turn:turn.example:3478?transport=udp", "turns:turn.example:443" },
            servers.Select(s => s.urls));
        Assert.Null(servers[0].username);
        Assert.All(servers.Skip(1), s => Assert.Equal(("u", "p"), (s.username, s.credential)));
        Assert.Empty(IceServers.Current);
    }
}
