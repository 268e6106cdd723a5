using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxriTro;

/// <summary>
/// This PC's agent key and the portal it belongs to.
///
/// The file is stored side by side with the v1 agent's config.json, whose fields
/// are read as hints only.
/// </summary>
public sealed class AgentIdentity
{
    private static string Dir => AgentEnvironment.RoamingDir;
    private static string FilePath => Path.Combine(Dir, "agent.json");
    private static string LegacyConfigPath => Path.Combine(Dir, "config.json");

    private readonly object _gate = new();
    private Stored _data = new();

    /// <summary>Fired after a key is saved.</summary>
    public event Action? Changed;

    /// <summary>
    /// Save trims trailing slashes before storing, so this never ends in '/' once a key has been
    /// saved.
    /// </summary>
    public string? ServerOrigin => _data.ServerOrigin;   // no trailing slash
    public string? EmployeeId => _data.EmployeeId;
    public string? EmployeeName => _data.EmployeeName;
    public long IssuedAtUnix => _data.IssuedAtUnix;
    /// <summary>
    /// Linked only needs both stored strings to be present. Token can still return null if the
    /// protected value cannot be unprotected for this Windows user.
    /// </summary>
    public bool IsLinked => !string.IsNullOrEmpty(_data.TokenProtected) && !string.IsNullOrEmpty(_data.ServerOrigin);

    /// <summary>v1 config.json fields. These are a hint, never a key.</summary>
    public string? LegacyEmployeeUsername { get; private set; }
    public string? LegacyServerUrl { get; private set; }

    /// <summary>The machine token, DPAPI-protected at rest (it's a bearer credential).</summary>
    public string? Token
    {
        get
        {
            // Uses the same lock as Save, so the token always comes from one complete record.
            lock (_gate)
            {
                if (string.IsNullOrEmpty(_data.TokenProtected)) return null;
                try
                {
                    // CurrentUser scope ties the blob to this Windows account. Bad base64, another
                    // account or a damaged blob all give null rather than an exception.
                    var bytes = ProtectedData.Unprotect(Convert.FromBase64String(_data.TokenProtected), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(bytes);
                }
                catch { return null; }
            }
        }
    }

    /// <summary>Same host, websocket scheme; null for anything but http(s).</summary>
    public static string? ToWebSocketUrl(string? origin)
    {
        if (string.IsNullOrEmpty(origin)) return null;
        return origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "wss://" + origin[8..].TrimEnd('/')
            : origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + origin[7..].TrimEnd('/') : null;
    }

    public static AgentIdentity Load()
    {
        var identity = new AgentIdentity();
        try
        {
            // If agent.json is unreadable or malformed, the identity stays empty and unlinked
            // rather than failing startup. A literal JSON null does the same.
            if (File.Exists(FilePath)) identity._data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored();
        }
        catch (Exception ex) { AgentLog.Write("[Identity] Could not read agent.json: " + ex.Message); }

        // v1's config.json, same directory. These fields are advisory and never authoritative.
        try
        {
            if (File.Exists(LegacyConfigPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(LegacyConfigPath));
                // A non-string value throws here. The catch below swallows it, and any field not
                // yet read stays null.
                if (doc.RootElement.TryGetProperty("EmployeeId", out var eid)) identity.LegacyEmployeeUsername = eid.GetString();
                if (doc.RootElement.TryGetProperty("ServerUrl", out var url)) identity.LegacyServerUrl = url.GetString();
            }
        }
        catch { }
        return identity;
    }

    public void Save(string origin, string token)
    {
        // Decoded before the lock, so a malformed key throws and leaves both the record and the
        // file unchanged.
        var payload = DecodeJwtPayload(token);
        lock (_gate)
        {
            // All initializers run before _data is assigned. If "iat" is not an integer, GetInt64
            // throws and the old record stays in place.
            _data = new Stored
            {
                ServerOrigin = origin.TrimEnd('/'),
                EmployeeId = payload.TryGetProperty("sub", out var sub) ? sub.GetString() : null,
                EmployeeName = payload.TryGetProperty("name", out var n) ? n.GetString() : null,
                IssuedAtUnix = payload.TryGetProperty("iat", out var iat) ? iat.GetInt64() : 0,
                TokenProtected = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)),
            };
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
        }
        AgentLog.Write($"[Identity] Linked to {_data.EmployeeName} ({_data.EmployeeId}) at {_data.ServerOrigin}");
        // Raised outside the lock, on the caller's thread.
        Changed?.Invoke();
    }

    /// <summary>The payload segment of an agent JWT, decoded for display (not verified — the server verifies).</summary>
    public static JsonElement DecodeJwtPayload(string token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3) throw new ArgumentException("Not a key from Ixreto Connect.");
        // Base64url to standard base64. Example: a 22-character segment gets 2 '=' to reach 24; a
        // length that is a multiple of 4 gets none.
        var seg = parts[1].Replace('-', '+').Replace('_', '/');
        seg = seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(seg));
        // Cloned because the document is disposed when this method returns.
        var root = doc.RootElement.Clone();
        // Only the "typ" claim is checked here; nothing else about the key is examined.
        if (!root.TryGetProperty("typ", out var typ) || typ.GetString() != "agent") throw new ArgumentException("Not an agent key.");
        return root;
    }

    private sealed class Stored
    {
        public string? ServerOrigin { get; init; }
        public string? EmployeeId { get; init; }
        public string? EmployeeName { get; init; }
        public long IssuedAtUnix { get; init; }
        public string? TokenProtected { get; init; }
    }
}
