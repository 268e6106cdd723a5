using Newtonsoft.Json.Linq;
using SIPSorcery.Net;

namespace IxriTro.WebRTC;

/// <summary>
/// The STUN and TURN servers the portal hands out, kept for every session started after they arrive,
/// so a viewer outside this network can still reach this computer through the portal's relay.
/// </summary>
public static class IceServers
{
    private static readonly object Gate = new();
    private static List<RTCIceServer> _servers = new();

    /// <summary>Takes the portal's list, in the browser's RTCIceServer shape (<c>urls</c> a string or a
    /// list, <c>username</c>, <c>credential</c>), in place of the one before. Each url becomes a server
    /// of its own with the entry's credentials.</summary>
    public static void Apply(JArray? servers)
    {
        var list = new List<RTCIceServer>();
        foreach (var server in servers?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            var urls = server["urls"] is JArray many ? many.Select(u => u.ToString()) : new[] { server["urls"]?.ToString() ?? "" };
            foreach (var url in urls.Where(u => !string.IsNullOrWhiteSpace(u)))
                list.Add(new RTCIceServer
                {
                    urls = url,
                    username = server["username"]?.ToString(),
                    credential = server["credential"]?.ToString(),
                });
        }

        lock (Gate) _servers = list;
        // Only the addresses are logged, never the credentials.
        AgentLog.Write("[WebRTC] ICE servers from the portal: " +
                       (list.Count == 0 ? "none" : string.Join(", ", list.Select(s => s.urls))));
    }

    /// <summary>A copy of the current list, for a new peer connection.</summary>
    public static List<RTCIceServer> Current
    {
        get
        {
            lock (Gate) return new List<RTCIceServer>(_servers);
        }
    }
}
