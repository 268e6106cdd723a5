namespace IxriTro.Tests;

public class AgentLogTests : DataDirTest
{
    [Fact]
    public void Tail_never_begins_with_a_cut_line()
    {
        AgentLog.Write("first line that the tail cuts in half");
        AgentLog.Write("second line");
        AgentLog.Write("third line");

        var tail = AgentLog.Tail("second line".Length + 60);

        Assert.DoesNotContain("first", tail);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), tail);
        Assert.EndsWith("third line" + Environment.NewLine, tail);
    }

    [Fact]
    public void Past_512_KiB_the_log_rolls_over_to_agent_old_log()
    {
        var line = new string('x', 1000);
        // The size is checked before each append, so the file first runs a little past 512 KiB.
        while (!File.Exists(AgentLog.FilePath) || new FileInfo(AgentLog.FilePath).Length <= 512 * 1024) AgentLog.Write(line);
        Assert.False(File.Exists(Path.Combine(DataDir, "local", "agent.old.log")));

        AgentLog.Write("after the roll-over");

        Assert.True(new FileInfo(Path.Combine(DataDir, "local", "agent.old.log")).Length > 512 * 1024);
        Assert.EndsWith("after the roll-over" + Environment.NewLine, File.ReadAllText(AgentLog.FilePath));
        Assert.True(new FileInfo(AgentLog.FilePath).Length < 100);
    }
}
