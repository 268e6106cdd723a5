using System.Net;
using System.Text;
using IxriTro.Linking;
using Newtonsoft.Json.Linq;

namespace IxriTro.Tests;

public class LocalLinkServerTests : DataDirTest
{
    private const string Portal = "https://portal.example";
    private readonly HttpClient _http = new();
    private readonly string _base;
    private readonly AgentIdentity _identity;
    private readonly LocalLinkServer _server;

    public LocalLinkServerTests()
    {
        var port = FreePort();
        Environment.SetEnvironmentVariable("IXRETO_AGENT_LINK_PORT", port.ToString());
        _base = $"http://localhost:{port}";

        var roaming = Path.Combine(DataDir, "roaming");
        Directory.CreateDirectory(roaming);
        File.WriteAllText(Path.Combine(roaming, "config.json"), "{\"EmployeeId\":\"jdoe\"}");
        _identity = AgentIdentity.Load();
        _server = new LocalLinkServer(_identity);
        _server.Start();
    }

    public override void Dispose()
    {
        _server.Stop();
        _http.Dispose();
        Environment.SetEnvironmentVariable("IXRETO_AGENT_LINK_PORT", null);
        base.Dispose();
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string? origin, string? body = null)
    {
        var request = new HttpRequestMessage(method, _base + path);
        if (origin != null) request.Headers.Add("Origin", origin);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request);
    }

    [Fact]
    public async Task An_unlinked_PC_reports_itself_with_v1s_hint()
    {
        var response = await Send(HttpMethod.Get, "/status", Portal);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(Portal, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var status = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.False((bool)status["linked"]!);
        Assert.Equal("jdoe", (string?)status["legacyEmployeeId"]);
        Assert.Equal(JTokenType.Null, status["serverOrigin"]!.Type);
    }

    [Fact]
    public async Task Keys_that_are_not_agent_keys_or_come_without_an_origin_get_400_and_leave_the_PC_unlinked()
    {
        var userKey = Key("{\"typ\":\"user\",\"sub\":\"e-7\"}");
        var agentKey = Key("{\"typ\":\"agent\",\"sub\":\"e-7\"}");
        foreach (var (key, origin) in new[] { (userKey, Portal), ("a.!!!.b", Portal), (agentKey, (string?)null) })
        {
            var response = await Send(HttpMethod.Post, "/link", origin, new JObject { ["token"] = key }.ToString());
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.False(string.IsNullOrEmpty((string?)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]));
        }

        Assert.False(_identity.IsLinked);
        Assert.False(File.Exists(Path.Combine(DataDir, "roaming", "agent.json")));
    }

    [Fact]
    public async Task The_preflight_allows_a_public_page_to_call_this_local_address()
    {
        var response = await Send(HttpMethod.Options, "/link", Portal);

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        Assert.Equal(Portal, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }
}
