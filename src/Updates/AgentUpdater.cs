using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Velopack;
using Velopack.Sources;

namespace IxriTro.Updates;

/// <summary>
/// Installs new agent versions published on the portal, without anyone touching the PC.
/// </summary>
/// <remarks>
/// Every so often the agent asks the Velopack feed on the portal whether a newer version
/// exists. A newer one is downloaded, and then the agent waits until nobody is using it
/// before it restarts into the new version, so a session is never cut off half-way.
/// The existing install is left untouched if the download fails or the feed signature
/// does not check out.
/// </remarks>
public sealed class AgentUpdater
{
    private readonly AgentIdentity _identity;
    private readonly Func<bool> _isIdle;
    private readonly Action _prepareForRestart;

    /// <summary>
    /// 1 while a check is running and 0 otherwise. CheckNow and the timer loop can overlap, and
    /// this keeps them from running two updates at once.
    /// </summary>
    private int _busy;

    /// <param name="isIdle">True when the machine is sitting on its own, nobody viewing and nobody mid-session.</param>
    /// <param name="prepareForRestart">Runs just before the new version is started, to end every session cleanly.</param>
    public AgentUpdater(AgentIdentity identity, Func<bool> isIdle, Action prepareForRestart)
    {
        _identity = identity;
        _isIdle = isIdle;
        _prepareForRestart = prepareForRestart;
    }

    /// <summary>
    /// Read again on every wait, so a changed variable takes effect after the next check. A
    /// missing, unparsable, zero or negative value gives 60 minutes; "0.5" gives 30 seconds.
    /// </summary>
    private static TimeSpan Interval
    {
        get
        {
            return double.TryParse(Environment.GetEnvironmentVariable("IXRETO_AGENT_UPDATE_MINUTES"),
                       System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minutes)
                   && minutes > 0
                ? TimeSpan.FromMinutes(minutes)
                : TimeSpan.FromMinutes(60);
        }
    }

    public void Start()
    {
        _ = Task.Run(async () =>
        {
            // The first check is held back 15 seconds so it does not compete with the agent's own
            // start-up.
            await Task.Delay(TimeSpan.FromSeconds(15));
            // The loop never ends. CheckAndApplyAsync catches its own errors, so a failed check
            // only waits for the next interval.
            while (true)
            {
                await CheckAndApplyAsync();
                await Task.Delay(Interval);
            }
        });
    }

    /// <summary>Check right now, instead of waiting for the next interval.</summary>
    public void CheckNow()
    {
        _ = Task.Run(CheckAndApplyAsync);
    }

    private async Task CheckAndApplyAsync()
    {
        // A call that arrives while another check holds the flag just returns. It does not queue
        // behind it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // The agent's own server origin wins over the portal default. Any trailing slash is
            // trimmed so the path joins with exactly one slash.
            var feedUrl = (_identity.ServerOrigin ?? App.PortalOrigin).TrimEnd('/') + "/agent-updates/";
            var manager = new UpdateManager(new SignedWebSource(feedUrl,
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbGUxmyDN58wo9H+KWH0O3fZZqMVKA+utZC8ZzdDyvYYdGb51/YNWVyq4KH06nCuDXBzBWe8uJS1ukZstyMgVyg=="));
            // A copy run outside a Velopack install has nothing to apply an update to, so the
            // check stops here on every pass.
            if (!manager.IsInstalled)
            {
                AgentLog.Write("[Update] Not an installed copy; automatic updates are off.");
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                AgentLog.Write("[Update] Up to date (" + manager.CurrentVersion + ").");
                return;
            }

            AgentLog.Write("[Update] Downloading " + update.TargetFullRelease.Version + " (current " + manager.CurrentVersion + ").");
            // The download finishes before the idle wait, so the restart itself is quick once the
            // machine goes quiet.
            await manager.DownloadUpdatesAsync(update);

            // This has no time limit. While the machine stays busy, the check holds the busy flag
            // and later checks are skipped.
            while (!_isIdle())
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
            }

            AgentLog.Write("[Update] Restarting into " + update.TargetFullRelease.Version + ".");
            // Sessions are ended before Velopack replaces and restarts the process, not after.
            _prepareForRestart();
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        catch (Exception ex)
        {
            AgentLog.Write("[Update] " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so a failure never
            // blocks later checks.
            Interlocked.Exchange(ref _busy, 0);
        }
    }
}

/// <summary>
/// Downloads an update feed the way Velopack expects one: a folder of files, one of which is the
/// list of releases and the rest are the releases themselves.
/// </summary>
/// <remarks>
/// The list of releases is signed with the portal's key, and this refuses to use one whose
/// signature does not check out. A release file itself is not signature-checked here, because
/// Velopack checks its hash against the signed list.
/// </remarks>
public sealed class SignedWebSource : IUpdateSource
{
    /// <remarks>The files are small; a slow link still gets a full minute.</remarks>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Uri _baseUri;
    private readonly SimpleWebSource _packages;
    private readonly string _publicKeySpkiBase64;

    /// <param name="publicKeySpkiBase64">The public key whose private half the portal signs the feed with.</param>
    public SignedWebSource(string baseUrl, string publicKeySpkiBase64)
    {
        // The trailing slash is required. Without it, new Uri(base, name) would replace the last
        // path segment instead of appending the file name.
        _baseUri = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
        // Release packages come through the plain web source. Their integrity depends on the
        // hashes in the signed feed.
        _packages = new SimpleWebSource(_baseUri, null, 30);
        _publicKeySpkiBase64 = publicKeySpkiBase64;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(Velopack.Logging.IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var name = "releases." + channel + ".json";
        // The changing query keeps caches from serving an older feed or signature. Both requests
        // use the same value.
        var noCache = "?t=" + DateTime.UtcNow.Ticks;
        var feed = await Http.GetByteArrayAsync(new Uri(_baseUri, name + noCache));
        var signatureText = (await Http.GetStringAsync(new Uri(_baseUri, name + ".sig" + noCache))).Trim();

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKeySpkiBase64), out _);
        // The signature is checked over the exact downloaded bytes, before any parsing. A bad
        // signature throws, so the feed is never used.
        if (!ecdsa.VerifyData(feed, Convert.FromBase64String(signatureText), HashAlgorithmName.SHA256))
        {
            throw new System.IO.InvalidDataException("The update feed signature is not valid; update refused (" + name + ").");
        }

        // The same bytes that were verified are parsed, so nothing can change between the check
        // and its use.
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed));
    }

    public Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
    {
        return _packages.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}
