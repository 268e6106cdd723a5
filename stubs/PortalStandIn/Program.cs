// Stand-in for the Ixreto Connect portal, not served here: it links the agent on this machine and
// serves its signaling websocket, so the agent can be started and driven by hand. It issues an
// unsigned agent key, answers "register" with "registered", prints every message the agent sends
// and sends each line typed on its input to the agent. Nothing else of the portal is here.
//
//   dotnet run --project stubs/PortalStandIn -- [port]     (default 8080, http://localhost:PORT/)
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8080;
var origin = $"http://localhost:{port}";
var linkPort = int.TryParse(Environment.GetEnvironmentVariable("IXRETO_AGENT_LINK_PORT"), out var lp) && lp > 0 ? lp : 17890;
const string Sub = "standin-employee", Name = "Stand-in Employee";

// The agent key: an unsigned JWT, as the agent checks only that its payload has typ "agent".
static string B64Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
var token = B64Url("""{"alg":"none","typ":"JWT"}""") + "." +
    B64Url(new JsonObject { ["typ"] = "agent", ["sub"] = Sub, ["name"] = Name, ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }.ToJsonString()) + ".";

var listener = new HttpListener();
listener.Prefixes.Add(origin + "/");
listener.Start();
Console.WriteLine($"Portal stand-in at {origin}/ (websocket at ws://localhost:{port})");
Console.WriteLine("Agent key: " + token);

// Linking, as the portal's page does: the key goes to the agent's loopback API with this origin.
try
{
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    var req = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{linkPort}/link")
    {
        Content = new StringContent(new JsonObject { ["token"] = token }.ToJsonString(), Encoding.UTF8, "application/json"),
    };
    req.Headers.TryAddWithoutValidation("Origin", origin);
    using var res = await http.SendAsync(req);
    Console.WriteLine($"Link: agent answered {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
}
catch (Exception ex)
{
    Console.WriteLine($"Link: no agent at http://localhost:{linkPort}/link ({ex.Message}); start it and run this again.");
}

// The latest agent connection; lines typed on the input go to it.
WebSocket? agent = null;
var sendLock = new SemaphoreSlim(1, 1);

async Task Send(WebSocket ws, string text)
{
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    catch (Exception ex) { Console.WriteLine("Send failed: " + ex.Message); }
    finally { sendLock.Release(); }
}

async Task Serve(HttpListenerContext ctx)
{
    if (!ctx.Request.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
        return;
    }

    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
    agent = ws;
    Console.WriteLine("Agent connected from " + ctx.Request.RemoteEndPoint);
    var buffer = new byte[64 * 1024];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }

            var text = Encoding.UTF8.GetString(ms.ToArray());
            Console.WriteLine("agent> " + text);
            string? type = null;
            try { type = JsonNode.Parse(text)?["type"]?.GetValue<string>(); }
            catch (Exception) { }
            if (type == "register")
                await Send(ws, new JsonObject { ["type"] = "registered", ["name"] = Name, ["employeeId"] = Sub }.ToJsonString());
        }
    }
    catch (Exception ex) { Console.WriteLine("Agent connection failed: " + ex.Message); }
    Console.WriteLine("Agent disconnected.");
    ws.Dispose();
}

_ = Task.Run(async () =>
{
    while (true)
    {
        var ctx = await listener.GetContextAsync();
        _ = Task.Run(() => Serve(ctx));
    }
});

Console.WriteLine("""Type a JSON message to send it to the agent, e.g. {"type":"request","sessionId":"s1","requesterName":"Support desk"}""");
while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    if (agent is { State: WebSocketState.Open } ws) await Send(ws, line.Trim());
    else Console.WriteLine("No agent connected; not sent.");
}

// No more input (closed or redirected): keep serving until the process is stopped.
await Task.Delay(Timeout.Infinite);
