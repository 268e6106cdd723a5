using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxriTro.Linking;

/// <summary>
/// The loopback link API. The portal's page, open in a browser on this PC, asks it whether an
/// agent is here (`GET /status`) and hands it this PC's agent key (`POST /link`). Saving the key
/// raises AgentIdentity.Changed, and App has the signaling reconnect with it.
///
/// Listens on `http://localhost:{LinkPort}/` only: a Windows user without admin rights may listen
/// on a localhost prefix above port 1024, and nothing off this PC can reach it.
/// </summary>
public sealed class LocalLinkServer
{
    private readonly AgentIdentity _identity;
    private HttpListener? _listener;
    private int _stopped;

    public LocalLinkServer(AgentIdentity identity) => _identity = identity;

    /// <summary>Starts answering on a background task. A port already taken is logged, and the
    /// PC then simply can't be linked from the browser until the agent restarts.</summary>
    public void Start()
    {
        var prefix = $"http://localhost:{AgentEnvironment.LinkPort}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            AgentLog.Write($"[Link] Could not listen on {prefix}: {ex.Message}");
            listener.Close();
            return;
        }
        _listener = listener;
        AgentLog.Write("[Link] Listening on " + prefix);
        _ = Task.Run(() => RunAsync(listener));
    }

    /// <summary>Ends the listener. Only the first call does anything.</summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        try { _listener?.Close(); } catch { }
    }

    /// <summary>Requests are answered one at a time; each is short.</summary>
    private async Task RunAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex)
            {
                // Close makes the pending wait throw; that is the normal way out.
                if (Volatile.Read(ref _stopped) == 0) AgentLog.Write("[Link] Stopped listening: " + ex.Message);
                return;
            }
            Handle(context);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // The page that called: every answer is readable by it, and the key is saved for it.
        var origin = request.Headers["Origin"];
        try
        {
            if (!string.IsNullOrEmpty(origin))
            {
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
            }

            var path = request.Url?.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "OPTIONS")
            {
                // The preflight. Browsers ask Allow-Private-Network before a public page may
                // call a local address.
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                response.AddHeader("Access-Control-Allow-Private-Network", "true");
                response.StatusCode = 204;
            }
            else if (request.HttpMethod == "GET" && path == "/status")
            {
                Reply(response, 200, new JObject
                {
                    ["linked"] = _identity.IsLinked,
                    ["employeeId"] = _identity.EmployeeId,
                    ["employeeName"] = _identity.EmployeeName,
                    ["serverOrigin"] = _identity.ServerOrigin,
                    // v1's hint: whom this PC belonged to before it was ever linked.
                    ["legacyEmployeeId"] = _identity.LegacyEmployeeUsername,
                });
            }
            else if (request.HttpMethod == "POST" && path == "/link")
            {
                Link(request, response, origin);
            }
            else
            {
                Reply(response, 404, new JObject { ["error"] = "Not found." });
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write($"[Link] {request.HttpMethod} {request.Url?.AbsolutePath} failed: {ex.Message}");
            try { Reply(response, 500, new JObject { ["error"] = "The agent could not do this: " + ex.Message }); } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private void Link(HttpListenerRequest request, HttpListenerResponse response, string? origin)
    {
        string? token = null;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            // A body that isn't a JSON object counts as one without a key.
            try { token = JObject.Parse(reader.ReadToEnd())["token"] is JValue { Type: JTokenType.String } v ? (string?)v : null; }
            catch (JsonException) { }
        }

        string? refused = null;
        if (string.IsNullOrWhiteSpace(token)) refused = "No key in the request.";
        // The key is stored for the page that handed it over; without an http(s) Origin the
        // agent would not know which portal to connect to.
        else if (AgentIdentity.ToWebSocketUrl(origin) is null) refused = "The request has no web page origin.";
        else
        {
            // Only the key's shape is checked here; the portal verifies it when the agent
            // registers. InvalidOperationException is a claim of the wrong JSON type.
            try { _identity.Save(origin!, token); }
            catch (Exception ex) when (ex is ArgumentException or FormatException or System.Text.Json.JsonException or InvalidOperationException)
            {
                refused = ex.Message;
            }
        }

        if (refused != null)
        {
            AgentLog.Write($"[Link] Refused a key from {origin ?? "(no origin)"}: {refused}");
            Reply(response, 400, new JObject { ["error"] = refused });
            return;
        }
        Reply(response, 200, new JObject { ["linked"] = true, ["employeeName"] = _identity.EmployeeName });
    }

    private static void Reply(HttpListenerResponse response, int status, JObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
