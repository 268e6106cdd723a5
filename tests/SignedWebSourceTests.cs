using System.Net;
using System.Security.Cryptography;
using System.Text;
using IxriTro.Updates;
using Velopack.Logging;

namespace IxriTro.Tests;

/// <summary>SignedWebSource against a feed served from a local listener and signed with a key
/// made here.</summary>
public class SignedWebSourceTests : DataDirTest
{
    private const string Feed = "{\"Assets\":[{\"PackageId\":\"IxriTro\",\"Version\":\"2.0.0\",\"Type\":\"Full\",\"FileName\":\"IxriTro-2.0.0-full.nupkg\",\"SHA1\":\"00\",\"Size\":1}]}";

    private static async Task<Exception?> ReadFeed(string served, string signedFeed, Action<int> checkVersion)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signedFeed), HashAlgorithmName.SHA256));

        var port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://localhost:{port}/agent-updates/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath.EndsWith(".sig") ? signature : served);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var source = new SignedWebSource($"http://localhost:{port}/agent-updates",
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        try
        {
            var feed = await source.GetReleaseFeed(new NullVelopackLogger(), "IxriTro", "win");
            checkVersion(feed.Assets.Single().Version.Major);
            return null;
        }
        catch (Exception ex) { return ex; }
    }

    [Fact]
    public async Task A_feed_with_a_good_signature_is_read()
    {
        Assert.Null(await ReadFeed(Feed, Feed, major => Assert.Equal(2, major)));
    }

    [Fact]
    public async Task A_changed_feed_is_refused()
    {
        var ex = await ReadFeed(Feed.Replace("2.0.0", "9.0.0"), Feed, _ => Assert.Fail("a changed feed was read"));
        Assert.IsType<InvalidDataException>(ex);
    }
}
