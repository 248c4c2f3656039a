using DesktopDataLink.Core.Gateway;

namespace DesktopDataLink.Core.Update;

/// <summary>
///     Applying an update restarts the connector, so it is only done while no mutation is in flight
///     and no gateway activity has happened for the configured quiet period.
/// </summary>
public sealed class IdleWindow : IIdleWindow
{
    private readonly GatewayActivity _activity;
    private readonly ConnectorUpdateOptions _options;
    private readonly TimeProvider _clock;

    public IdleWindow(GatewayActivity activity, ConnectorUpdateOptions options, TimeProvider? timeProvider = null)
    {
        _activity = activity;
        _options = options;
        // Defaults to the system clock; an injected provider lets callers control time.
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Recomputed on every read from the live activity state.
    /// </summary>
    public bool IsIdle => IsIdleAt(_activity.IsMutationInFlight, _activity.LastActivityUtc, _clock.GetUtcNow(), _options.QuietPeriod);

    /// <summary>
    /// The bound is inclusive: last activity at 10:00:00 with a 30 s quiet period is idle from
    /// 10:00:30.
    /// </summary>
    public static bool IsIdleAt(bool mutationInFlight, DateTimeOffset lastActivityUtc, DateTimeOffset nowUtc, TimeSpan quietPeriod)
        => !mutationInFlight && nowUtc - lastActivityUtc >= quietPeriod;
}
