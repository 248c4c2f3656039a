/*
 * Drives an update through three steps on one IUpdateChannel: CheckAsync records what the channel
 * found, StageFoundAsync stages that finding, and ApplyStaged or ApplyStagedWhenIdleAsync applies
 * it. A single-slot semaphore lets only one check or stage talk to the channel at a time. The two
 * volatile fields carry results between these calls. Applying is not gated by the semaphore and
 * reads only the last staged update.
 */
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Update;

public sealed class UpdateCoordinator
{
    private readonly IUpdateChannel _channel;
    private readonly IIdleWindow _idleWindow;
    private readonly ConnectorUpdateOptions _options;
    private readonly ILogger<UpdateCoordinator> _logger;
    /// <summary>
    /// Allows one check or stage at a time, so a stage never runs against a finding that a
    /// concurrent check is replacing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Volatile so that callers reading outside the semaphore, such as ApplyStaged and the quick
    /// exit in StageFoundAsync, see the latest value.
    /// </summary>
    private volatile ConnectorUpdate? _found;
    private volatile ConnectorUpdate? _staged;

    public UpdateCoordinator(
        IUpdateChannel channel,
        IIdleWindow idleWindow,
        ConnectorUpdateOptions options,
        ILogger<UpdateCoordinator> logger)
    {
        _channel = channel;
        _idleWindow = idleWindow;
        _options = options;
        _logger = logger;
    }

    public bool IsEnabled => _channel.IsEnabled;

    public bool IsIdle => _idleWindow.IsIdle;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // A disabled channel returns at once without taking the semaphore or calling the channel.
        if (!_channel.IsEnabled) return UpdateCheckResult.Disabled;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var update = await CheckLockedAsync(cancellationToken).ConfigureAwait(false);
            return update is null
                ? UpdateCheckResult.UpToDate
                : new UpdateCheckResult(UpdateCheckOutcome.UpdateAvailable, update.TargetVersion);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateCheckResult> StageFoundAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
    {
        // Quick exit when nothing has been found, so the caller does not wait for the semaphore in
        // vain.
        var found = _found;
        if (found is null) return UpdateCheckResult.UpToDate;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A check that finished while this call waited decides what is staged.
            found = _found;
            if (found is null) return UpdateCheckResult.UpToDate;
            return await StageLockedAsync(found, cancellationToken, progress).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ConnectorUpdate?> CheckLockedAsync(CancellationToken cancellationToken)
    {
        var update = await _channel.CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
        _found = update;
        // Only an empty result clears the staged update, which then makes ApplyStaged do nothing.
        if (update is null) _staged = null;
        return update;
    }

    private async Task<UpdateCheckResult> StageLockedAsync(
        ConnectorUpdate update,
        CancellationToken cancellationToken,
        IProgress<int>? progress)
    {
        await _channel.StageAsync(update, cancellationToken, progress).ConfigureAwait(false);
        // Set only after StageAsync completes. If staging throws, the previous staged value stays
        // in place.
        _staged = update;
        return new UpdateCheckResult(UpdateCheckOutcome.ReadyToApply, update.TargetVersion);
    }

    public void ApplyStaged()
    {
        // Takes one snapshot of the field, so a concurrent check that clears it cannot null out
        // the update between the test and the apply.
        var update = _staged;
        if (update is null) return;

        _logger.LogInformation("Applying update {Version} and restarting.", update.TargetVersion);
        _channel.ApplyAndRestart(update);
    }

    public async Task ApplyStagedWhenIdleAsync(CancellationToken cancellationToken)
    {
        // With nothing staged, returns at once. Otherwise it polls every IdlePollInterval, 30
        // seconds by default, until the idle window opens, then applies the update.
        if (_staged is null) return;

        while (!cancellationToken.IsCancellationRequested)
        {
            if (_idleWindow.IsIdle)
            {
                ApplyStaged();
                return;
            }

            try
            {
                await Task.Delay(_options.IdlePollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop quietly and leaves the update staged
                // but not applied.
                return;
            }
        }
    }
}
