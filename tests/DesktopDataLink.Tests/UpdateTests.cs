using System.Security.Cryptography;
using DesktopDataLink.Core.Gateway;
using DesktopDataLink.Core.Update;
using DesktopDataLink.Host;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DesktopDataLink.Tests;

internal sealed class FakeUpdateChannel(ConnectorUpdate? found, bool enabled = true) : IUpdateChannel
{
    public int Applied;
    public bool IsEnabled => enabled;
    public Task<ConnectorUpdate?> CheckForUpdatesAsync(CancellationToken ct) => Task.FromResult(found);
    public Task StageAsync(ConnectorUpdate u, CancellationToken ct, IProgress<int>? p = null) => Task.CompletedTask;
    public void ApplyAndRestart(ConnectorUpdate u) => Interlocked.Increment(ref Applied);
}

public class UpdateTests
{
    internal static string Sign(ECDsa key, string path, string id, string version) => Convert.ToBase64String(key.SignData(
        UpdatePackageVerifier.Statement(id, version, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))),
        HashAlgorithmName.SHA256));

    private sealed class CountingIdle(IIdleWindow inner) : IIdleWindow
    {
        public int Reads;
        public bool IsIdle { get { Interlocked.Increment(ref Reads); return inner.IsIdle; } }
    }

    private static UpdateCoordinator Coordinator(IUpdateChannel channel, IIdleWindow idle, ConnectorUpdateOptions options) =>
        new(channel, idle, options, NullLogger<UpdateCoordinator>.Instance);

    [Theory]
    [InlineData(true, "https://feed.example/", true)]
    [InlineData(false, "https://feed.example/", false)]
    [InlineData(true, null, false)]
    [InlineData(true, " ", false)]
    public void Planner_plans_only_when_enabled_with_a_feed(bool enabled, string? feed, bool planned) =>
        Assert.Equal(planned ? feed : null,
            new UpdatePlanner(new ConnectorUpdateOptions { Enabled = enabled, FeedUrl = feed }).Resolve()?.FeedUrl);

    [Theory]
    [InlineData(true, 3600, false)]
    [InlineData(false, 29, false)]
    [InlineData(false, 30, true)]
    [InlineData(false, 31, true)]
    public void Idle_only_without_mutation_and_after_the_quiet_period(bool mutation, int secondsSince, bool idle)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(idle, IdleWindow.IsIdleAt(mutation, now.AddSeconds(-secondsSince), now, TimeSpan.FromSeconds(30)));
    }

    [Theory]
    [InlineData(false, "2.0.0", false, UpdateCheckOutcome.Disabled, null)]
    [InlineData(true, null, false, UpdateCheckOutcome.UpToDate, null)]
    [InlineData(true, "2.0.0", false, UpdateCheckOutcome.UpdateAvailable, "2.0.0")]
    [InlineData(true, "2.0.0", true, UpdateCheckOutcome.ReadyToApply, "2.0.0")]
    [InlineData(true, null, true, UpdateCheckOutcome.UpToDate, null)]
    public async Task Coordinator_reports_the_outcome(bool enabled, string? found, bool stage, UpdateCheckOutcome outcome, string? version)
    {
        var options = new ConnectorUpdateOptions();
        var coordinator = Coordinator(new FakeUpdateChannel(found is null ? null : new(found), enabled),
            new IdleWindow(new GatewayActivity(), options), options);
        var result = await coordinator.CheckAsync(default);
        if (stage) result = await coordinator.StageFoundAsync(default);
        Assert.Equal(new UpdateCheckResult(outcome, version), result);
    }

    [Fact]
    public async Task Automatic_round_applies_the_staged_update_only_once_idle()
    {
        var options = new ConnectorUpdateOptions { IdlePollInterval = TimeSpan.FromMilliseconds(10), QuietPeriod = TimeSpan.FromMinutes(1) };
        var activity = new GatewayActivity();
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        activity.Begin(isMutation: false).Dispose();
        var idle = new CountingIdle(new IdleWindow(activity, options, clock));
        var channel = new FakeUpdateChannel(new ConnectorUpdate("2.0.0"));
        var service = new UpdatePollingService(Coordinator(channel, idle, options), options, NullLogger<UpdatePollingService>.Instance);
        void SeenTwice() { var n = idle.Reads; Assert.True(SpinWait.SpinUntil(() => idle.Reads >= n + 2, 5000)); }

        clock.Advance(TimeSpan.FromSeconds(30));
        var round = service.RunRoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        SeenTwice();
        Assert.Equal(0, channel.Applied); // within the quiet period

        var mutation = activity.Begin(isMutation: true);
        clock.Advance(TimeSpan.FromMinutes(2));
        SeenTwice();
        Assert.Equal(0, channel.Applied); // mutation in flight

        mutation.Dispose();
        await round.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, channel.Applied);
    }

    [Fact]
    public void Embedded_release_key_loads() => Assert.Equal(1, UpdatePackageVerifier.FromEmbeddedKeys().TrustedKeyCount);

    [Theory]
    [InlineData(null)]
    [InlineData("tampered")]
    [InlineData("foreign key")]
    [InlineData("bad base64")]
    public void Verifier_accepts_only_a_trusted_signature_of_the_exact_file(string? fault)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "package");
            var signature = fault == "bad base64" ? "not*base64" : Sign(fault == "foreign key" ? other : key, file, "App", "2.0.0");
            if (fault == "tampered") File.AppendAllText(file, "!");
            var verify = () => new UpdatePackageVerifier(key.ExportSubjectPublicKeyInfoPem()).Verify(file, "App", "2.0.0", signature);
            if (fault is null) verify();
            else Assert.Throws<UpdateSignatureException>(verify);
        }
        finally { File.Delete(file); }
    }
}
