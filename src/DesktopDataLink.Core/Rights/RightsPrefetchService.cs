/*
 * Warms the rights source in the background once the host starts with an authenticated gateway,
 * and again after each interactive sign-in. The SignedIn subscription exists only when the gateway
 * supports interactive login, and StopAsync removes it. Prefetches are never awaited, and failures
 * are only logged.
 */
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core.Gateway;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Rights;

public sealed class RightsPrefetchService : IHostedService
{
    private readonly INxtGateway _gateway;
    private readonly IRightsSource _rights;
    private readonly CompanyDirectory _companies;
    private readonly ILogger<RightsPrefetchService> _logger;
    /// <summary>
    /// Set only when the gateway offers interactive login, and kept so StopAsync can detach the
    /// same handler.
    /// </summary>
    private IInteractiveLoginProvider? _login;

    public RightsPrefetchService(
        INxtGateway gateway,
        IRightsSource rights,
        CompanyDirectory companies,
        ILogger<RightsPrefetchService> logger)
    {
        _gateway = gateway;
        _rights = rights;
        _companies = companies;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before the status check means a sign-in that lands during the await still
        // triggers a prefetch.
        if (_gateway is IInteractiveLoginProvider login)
        {
            _login = login;
            login.SignedIn += OnSignedIn;
        }

        var status = await _gateway.GetAuthStatusAsync(cancellationToken).ConfigureAwait(false);
        if (status.Authenticated)
        {
            // Discarded so that host startup does not wait on the fetch; PrefetchAsync catches its
            // own exceptions.
            _ = PrefetchAsync();
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_login is not null)
        {
            _login.SignedIn -= OnSignedIn;
            _login = null;
        }

        return Task.CompletedTask;
    }

    private void OnSignedIn(object? sender, EventArgs e)
    {
        // Both are invalidated before the prefetch starts, so it does not begin from state held
        // before the sign-in.
        _rights.Invalidate();
        _companies.Invalidate();
        _ = PrefetchAsync();
    }

    private async Task PrefetchAsync()
    {
        try
        {
            await _rights.GetAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Prefetching Data Link rights failed; the next gateway request retries: {Reason}", ex.Message);
        }
    }
}
