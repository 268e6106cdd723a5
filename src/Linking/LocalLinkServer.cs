// PLACEHOLDER (issue 6): replaced by the real implementation.
namespace IxriTro.Linking;

public sealed class LocalLinkServer
{
    public LocalLinkServer(AgentIdentity identity) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}
