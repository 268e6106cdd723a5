namespace IxriTro.Tests;

public class AgentIdentityTests : DataDirTest
{
    [Fact]
    public void An_agent_key_is_decoded_and_other_keys_are_refused()
    {
        // "name" chosen so that its base64url segment needs padding and holds '-' or '_'.
        var payload = AgentIdentity.DecodeJwtPayload(Key("{\"typ\":\"agent\",\"sub\":\"e-7\",\"name\":\"Zoë ~?>\",\"iat\":1700000000}"));
        Assert.Equal("e-7", payload.GetProperty("sub").GetString());
        Assert.Equal("Zoë ~?>", payload.GetProperty("name").GetString());

        Assert.Throws<ArgumentException>(() => AgentIdentity.DecodeJwtPayload(Key("{\"typ\":\"user\",\"sub\":\"e-7\"}")));
        Assert.Throws<ArgumentException>(() => AgentIdentity.DecodeJwtPayload(Key("{\"sub\":\"e-7\"}")));
        Assert.Throws<ArgumentException>(() => AgentIdentity.DecodeJwtPayload("only.two"));
    }

    [Fact]
    public void ToWebSocketUrl_keeps_the_host_and_swaps_the_scheme()
    {
        Assert.Equal("wss://portal.example", AgentIdentity.ToWebSocketUrl("https://portal.example/"));
        Assert.Equal("ws://localhost:8080", AgentIdentity.ToWebSocketUrl("HTTP://localhost:8080"));
        Assert.Null(AgentIdentity.ToWebSocketUrl("ftp://portal.example"));
        Assert.Null(AgentIdentity.ToWebSocketUrl(null));
    }

    [Fact]
    public void A_malformed_agent_json_loads_unlinked_and_v1_fields_come_through_as_hints()
    {
        var roaming = Path.Combine(DataDir, "roaming");
        Directory.CreateDirectory(roaming);
        File.WriteAllText(Path.Combine(roaming, "agent.json"), "{ not json");
        File.WriteAllText(Path.Combine(roaming, "config.json"), "{\"EmployeeId\":\"jdoe\",\"ServerUrl\":\"wss://old.example\"}");

        var identity = AgentIdentity.Load();

        Assert.False(identity.IsLinked);
        Assert.Null(identity.Token);
        Assert.Equal("jdoe", identity.LegacyEmployeeUsername);
        Assert.Equal("wss://old.example", identity.LegacyServerUrl);
    }
}
