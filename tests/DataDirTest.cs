// The agent reads its data directory from the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriTro.Tests;

/// <summary>Points the agent at a temporary data directory of its own for the life of one test
/// (xunit makes a new instance for each test).</summary>
public abstract class DataDirTest : IDisposable
{
    protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "ixritro-test-" + Guid.NewGuid().ToString("N"));

    protected DataDirTest() => Environment.SetEnvironmentVariable("IXRETO_AGENT_DATA_DIR", DataDir);

    /// <summary>A key in the portal's JWT shape with this payload; its header and signature are not read.</summary>
    protected static string Key(string payload) => Segment("{\"alg\":\"none\"}") + "." + Segment(payload) + ".sig";

    private static string Segment(string json) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A loopback port that nothing listens on now.</summary>
    protected static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("IXRETO_AGENT_DATA_DIR", null);
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
