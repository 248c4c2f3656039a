namespace DesktopDataLink.Core.Gateway;

/// <summary>What the gateway is doing now and when it last did anything; the update idle window reads it.</summary>
public sealed class GatewayActivity
{
    private int _mutationsInFlight;
    /// <summary>
    /// Until the first Begin, LastActivityUtc reports DateTimeOffset.MinValue.
    /// </summary>
    private long _lastActivityTicks = DateTimeOffset.MinValue.UtcTicks;

    public bool IsMutationInFlight => Volatile.Read(ref _mutationsInFlight) > 0;

    public DateTimeOffset LastActivityUtc => new(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);

    /// <summary>Marks one forwarded request; disposing the scope ends it.</summary>
    public IDisposable Begin(bool isMutation)
    {
        if (isMutation) Interlocked.Increment(ref _mutationsInFlight);
        // Both the start and the end of a request count as activity.
        Touch();
        return new Scope(this, isMutation);
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTimeOffset.UtcNow.UtcTicks);

    private sealed class Scope(GatewayActivity activity, bool isMutation) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A repeated Dispose is ignored, so the mutation count is decremented at most once per
            // Begin.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            activity.Touch();
            if (isMutation) Interlocked.Decrement(ref activity._mutationsInFlight);
        }
    }
}
