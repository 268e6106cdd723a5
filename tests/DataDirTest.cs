// The agent reads its data directory from the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriTro.Tests;

/// <summary>Points the agent at a temporary data directory of its own for the life of one test
/// (xunit makes a new instance for each test).</summary>
public abstract class DataDirTest : IDisposable
{
    protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "ixritro-test-" + Guid.NewGuid().ToString("N"));

    protected DataDirTest() => Environment.SetEnvironmentVariable("IXRETO_AGENT_DATA_DIR", DataDir);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("IXRETO_AGENT_DATA_DIR", null);
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
