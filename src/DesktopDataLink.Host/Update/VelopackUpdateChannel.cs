using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DesktopDataLink.Core.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace DesktopDataLink.Host;

/// <summary>
/// <see cref="IUpdateChannel"/> over Velopack, driven by the connector's own <see cref="UpdatePlanner"/>: the
/// server sets the feed/channel, rollback and kill switch, and Velopack does the download, install and roll-back
/// safety plumbing.
/// </summary>
/// <remarks>
/// Every download is also checked against the publisher signature the feed carries alongside it. TLS and
/// hash checks confirm the copy itself downloaded intact; the signature is what stops a copy produced outside
/// the release pipeline from installing as if it came from it.
/// </remarks>
public sealed class VelopackUpdateChannel : IUpdateChannel
{
    /// <summary>One client shared by every check, so connections are reused rather than re-established.</summary>
    private static readonly HttpClient SignatureClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly UpdatePlanner _planner;
    private readonly ILogger<VelopackUpdateChannel> _logger;
    private readonly object _gate = new();

    // Both the feed and the channel are fixed for a given manager, so the manager is rebuilt only when either
    // changes from one check to the next.
    private DataLinkUpdateManager? _manager;
    private string? _builtFeed;
    private string? _builtChannel;

    /// <summary>The release <see cref="CheckForUpdatesAsync"/> found, held for the apply that follows it.</summary>
    private UpdateInfo? _pending;

    private readonly UpdatePackageVerifier _verifier = UpdatePackageVerifier.FromEmbeddedKeys();

    public VelopackUpdateChannel(UpdatePlanner planner, ILogger<VelopackUpdateChannel> logger)
    {
        _planner = planner;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsEnabled => _planner.IsConfigured;

    /// <inheritdoc />
    public async Task<ConnectorUpdate?> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        var plan = _planner.Resolve();
        if (plan is null) return null;

        var manager = EnsureManager(plan);

        // Velopack can only move a *packaged* install; there is nothing to update when the connector is
        // running straight out of the build folder during development.
        if (!manager.IsInstalled) return null;

        var found = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // Overwritten on every check, with null too, so stage and apply only ever act on the
        // latest result.
        _pending = found;
        return found is null ? null : new ConnectorUpdate(found.TargetFullRelease.Version.ToString());
    }

    /// <inheritdoc />
    public async Task StageAsync(ConnectorUpdate update, CancellationToken cancellationToken,
        IProgress<int>? progress = null)
    {
        var manager = _manager;
        // Staging needs a release found by a preceding check; the update argument itself is not
        // read.
        if (manager is null || _pending is null) return;

        await manager.DownloadUpdatesAsync(_pending, progress is null ? null : new Action<int>(progress.Report), cancellationToken)
            .ConfigureAwait(false);
        // Runs after the download so it reads the exact file Velopack placed in its packages
        // folder.
        await VerifySignatureAsync(manager, _pending.TargetFullRelease, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Check a downloaded release's publisher signature, and throw — after discarding it — when it is not valid.</summary>
    /// <remarks>
    /// The downloaded copy is deleted on any failure, including a transport one, because <c>WaitExitThenApplyUpdates</c>
    /// installs every file in the packages folder with no record of which ones came through here directly. The
    /// next check then finds the directory empty and starts from a clean download.
    /// </remarks>
    private async Task VerifySignatureAsync(DataLinkUpdateManager manager, VelopackAsset release, CancellationToken cancellationToken)
    {
        var package = Path.Combine(manager.PackagesDir, release.FileName);
        var version = release.Version.ToString();

        try
        {
            var signature = await FetchSignatureAsync(release.FileName, cancellationToken).ConfigureAwait(false);
            _verifier.Verify(package, release.PackageId, version, signature);
            _logger.LogInformation("Update {Version} signature verified.", version);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError("Update {Version} rejected: {Reason}", version, ex.Message);
            _pending = null;
            File.Delete(package);

            // Signature failures keep their own message; any other failure, such as HTTP or IO, is
            // wrapped so callers see one exception type.
            throw ex as UpdateSignatureException
                ?? new UpdateSignatureException($"Could not verify the signature for {version}: {ex.Message}");
        }
    }

    /// <summary>Read the signature the feed carries for <paramref name="packageFileName"/>.</summary>
    private async Task<string> FetchSignatureAsync(string packageFileName, CancellationToken cancellationToken)
    {
        // Set by EnsureManager during the check that precedes staging.
        var feed = _builtFeed ?? throw new UpdateSignatureException("No update feed is known.");

        // The trailing slash makes the relative URI append instead of replacing the last segment:
        // feed ".../releases" and "App.nupkg" give ".../releases/App.nupkg.sig".
        var url = new Uri(new Uri(feed.TrimEnd('/') + "/"), Uri.EscapeDataString(packageFileName) + ".sig");

        using var response = await SignatureClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // Any non-success status, 404 included, counts as a failed check, so the caller discards
        // the package.
        if (!response.IsSuccessStatusCode)
            throw new UpdateSignatureException($"No signature for {packageFileName} on the feed (HTTP {(int)response.StatusCode}).");

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void ApplyAndRestart(ConnectorUpdate update)
    {
        // A rejected signature clears _pending, so a failed verification never reaches the apply.
        if (_manager is null || _pending is null) return;

        // Apply the update once this process has exited, then relaunch the updated connector.
        _manager.WaitExitThenApplyUpdates(_pending.TargetFullRelease, silent: true, restart: true);
        // The updater waits for this process to end before replacing files, so exit at once.
        Environment.Exit(0);
    }

    /// <summary>Reuse the current manager, building a new one only when the feed or channel changed.</summary>
    /// <remarks>
    /// <see cref="UpdateOptions.ExplicitChannel"/> is what actually points at the chosen channel's own releases
    /// files rather than the feed's top-level default.
    /// </remarks>
    private DataLinkUpdateManager EnsureManager(UpdatePlan plan)
    {
        lock (_gate)
        {
            // Under the lock, concurrent checks reuse one manager instead of each building its
            // own.
            if (_manager is not null && _builtFeed == plan.FeedUrl && _builtChannel == plan.Channel)
                return _manager;

            var options = new UpdateOptions
            {
                AllowVersionDowngrade = plan.AllowRollback,
                ExplicitChannel = string.IsNullOrWhiteSpace(plan.Channel) ? null : plan.Channel,
            };

            _manager = new DataLinkUpdateManager(BuildSource(plan), options);
            _builtFeed = plan.FeedUrl;
            _builtChannel = plan.Channel;
            return _manager;
        }
    }

    /// <summary>The source for the plan's feed: a GitHub repository, or any static-file host serving the feed.</summary>
    /// <remarks>
    /// Anything that is not a GitHub repository is treated as a plain HTTP(S) location rather than rejected, so a
    /// self-hosted feed works without changing this code.
    /// </remarks>
    private IUpdateSource BuildSource(UpdatePlan plan)
    {
        // Any URL containing "github.com", in any case, is treated as a GitHub repository;
        // prereleases are never offered from it.
        if (plan.FeedUrl.Contains("github.com", StringComparison.OrdinalIgnoreCase))
            return new GithubSource(plan.FeedUrl, accessToken: null, prerelease: false);

        return new SimpleWebSource(plan.FeedUrl, null, 30d);
    }
}

/// <summary>
/// Our Velopack manager. The only point of difference is exposing the folder Velopack downloads packages into, so
/// the signature check reads the very file Velopack then applies instead of looking it up a second time.
/// </summary>
internal sealed class DataLinkUpdateManager : UpdateManager
{
    public DataLinkUpdateManager(IUpdateSource source, UpdateOptions options) : base(source, options)
    {
    }

    /// <summary>Folder the downloaded packages are placed in.</summary>
    public string PackagesDir => Locator.PackagesDir ?? throw new InvalidOperationException("Velopack has no packages folder.");
}

/// <summary>Registers the Velopack-backed updater, replacing the inert default from the core registration.</summary>
public static class VelopackDistribution
{
    /// <summary>
    /// Use Velopack for staged automatic updates. Call after the core registration, which installs a no-op
    /// placeholder, so the connector still runs when updating is switched off.
    /// </summary>
    public static IServiceCollection AddVelopackDistribution(this IServiceCollection services)
    {
        // Removing first leaves exactly one IUpdateChannel registration, so resolving an
        // enumerable does not also return the placeholder.
        services.RemoveAll<IUpdateChannel>();
        services.AddSingleton<IUpdateChannel, VelopackUpdateChannel>();
        return services;
    }
}
