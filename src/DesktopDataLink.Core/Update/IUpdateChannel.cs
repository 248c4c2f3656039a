namespace DesktopDataLink.Core.Update;

/// <summary>
/// Decides whether newer bits are available.
/// </summary>
public interface IUpdateChannel
{
    /// <summary>
    /// When false, no check, staging or apply should be attempted.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// A null result means no newer build is available.
    /// </summary>
    Task<ConnectorUpdate?> CheckForUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Downloads the bits to the local machine ahead of time, so that
    /// applying later is only the brief application restart, not the download.
    /// </summary>
    Task StageAsync(ConnectorUpdate update, CancellationToken cancellationToken, IProgress<int>? progress = null);

    /// <summary>Hands control to the updater and exits the process on success.</summary>
    void ApplyAndRestart(ConnectorUpdate update);
}

public enum UpdateCheckOutcome
{
    /// <summary>Updates are not offered.</summary>
    Disabled,

    UpToDate,

    UpdateAvailable,

    ReadyToApply
}
