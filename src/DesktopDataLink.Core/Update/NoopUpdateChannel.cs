/*
 * Update channel that reports itself disabled, never finds an update, and does nothing when asked
 * to stage or apply.
 */
namespace DesktopDataLink.Core.Update;

public sealed class NoopUpdateChannel : IUpdateChannel
{
    public bool IsEnabled => false;

    public Task<ConnectorUpdate?> CheckForUpdatesAsync(CancellationToken cancellationToken)
        => Task.FromResult<ConnectorUpdate?>(null);

    public Task StageAsync(ConnectorUpdate update, CancellationToken cancellationToken, IProgress<int>? progress = null)
        => Task.CompletedTask;

    public void ApplyAndRestart(ConnectorUpdate update) { }
}
