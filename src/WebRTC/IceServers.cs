// PLACEHOLDER (issue 5): replaced by the real implementation.
using Newtonsoft.Json.Linq;

namespace IxriTro.WebRTC;

public static class IceServers
{
    public static void Apply(JArray? servers) => throw new NotImplementedException();
}
