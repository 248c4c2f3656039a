using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Update;

/// <summary>
/// The automatic update path: every <see cref="ConnectorUpdateOptions.PollInterval"/> it checks, stages what it
/// found and applies it once the gateway is idle. The first round waits one interval, so it does not meet the
/// tray's own launch check.
/// </summary>
public sealed class UpdatePollingService(
    UpdateCoordinator updates,
    ConnectorUpdateOptions options,
    ILogger<UpdatePollingService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer's first tick comes after one full interval, which is what delays the first
        // round.
        using var timer = new PeriodicTimer(options.PollInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // Disabled rounds are skipped, not ended, so the loop keeps ticking.
            if (!updates.IsEnabled) continue;

            // Failures are logged and the next tick retries. During shutdown the exception passes
            // the filter and ends the service.
            try
            {
                await RunRoundAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "The automatic update round failed; the next round tries again.");
            }
        }
    }

    internal async Task RunRoundAsync(CancellationToken cancellationToken)
    {
        var check = await updates.CheckAsync(cancellationToken).ConfigureAwait(false);
        // The stage result is not checked: ApplyStagedWhenIdleAsync returns at once when nothing
        // is staged.
        if (check.Outcome != UpdateCheckOutcome.UpdateAvailable) return;

        await updates.StageFoundAsync(cancellationToken).ConfigureAwait(false);
        await updates.ApplyStagedWhenIdleAsync(cancellationToken).ConfigureAwait(false);
    }
}
