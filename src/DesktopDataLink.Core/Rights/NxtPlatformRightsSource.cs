using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Rights;

/// <summary>
/// The user's per-tenant Data Link rights from NxtPlatform, fetched with the user's own token and cached for
/// <see cref="RightsOptions.CacheDuration"/>. While a refresh fails, the last snapshot serves for
/// <see cref="RightsOptions.StaleGrace"/> more; after that, or with none yet, nothing is granted and the
/// snapshot says why.
/// </summary>
public sealed class NxtPlatformRightsSource : IRightsSource
{
    public const string HttpClientName = "nxt-platform";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IUserTokenProvider _tokens;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RightsOptions _options;
    private readonly ILogger<NxtPlatformRightsSource> _logger;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private TenantRightsSnapshot? _last;
    private DateTimeOffset _lastFetchedUtc;

    public NxtPlatformRightsSource(
        IUserTokenProvider tokens,
        IHttpClientFactory httpClientFactory,
        RightsOptions options,
        ILogger<NxtPlatformRightsSource> logger,
        TimeProvider? timeProvider = null)
    {
        _tokens = tokens;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public async Task<RightsSnapshot> GetAsync(CancellationToken cancellationToken = default)
    {
        // A fresh snapshot is returned without taking the gate, so only a refresh is serialized.
        if (Fresh() is { } cached) return cached;

        // Not signed in: the token provider's own error reaches the caller unchanged.
        var token = await _tokens.GetTokenAsync(cancellationToken).ConfigureAwait(false);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited for the gate.
            if (Fresh() is { } fetchedMeanwhile) return fetchedMeanwhile;

            try
            {
                var snapshot = await FetchAsync(token, cancellationToken).ConfigureAwait(false);
                _last = snapshot;
                _lastFetchedUtc = _clock.GetUtcNow();
                return snapshot;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException ||
                                       (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                var reason = ex is OperationCanceledException ? "NxtPlatform did not answer in time" : ex.Message;
                _logger.LogWarning("Fetching the Data Link rights from NxtPlatform failed: {Reason}", reason);

                // The last good snapshot serves until CacheDuration plus StaleGrace after its
                // fetch, e.g. 5 + 10 = 15 minutes. The fetch time is not moved on failure, so
                // every call in that window retries.
                if (_last is { } stale && _clock.GetUtcNow() - _lastFetchedUtc < _options.CacheDuration + _options.StaleGrace)
                {
                    return new DegradedRightsSnapshot(stale,
                        $"The Data Link rights could not be refreshed ({reason}); the rights fetched at {_lastFetchedUtc:u} apply.");
                }

                // An empty tenant map grants nothing anywhere.
                return new DegradedRightsSnapshot(
                    new TenantRightsSnapshot(new Dictionary<string, AccessRights>()),
                    $"The Data Link rights are unavailable: {reason}.");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only the snapshot is cleared. With it gone, neither the fresh path nor the stale fallback
    /// can apply, so a failed refetch grants nothing.
    /// </summary>
    public void Invalidate() => _last = null;

    private TenantRightsSnapshot? Fresh() =>
        _last is { } last && _clock.GetUtcNow() - _lastFetchedUtc < _options.CacheDuration ? last : null;

    private async Task<TenantRightsSnapshot> FetchAsync(UserToken token, CancellationToken cancellationToken)
    {
        using var client = _httpClientFactory.CreateClient(HttpClientName);
        client.Timeout = _options.HttpTimeout;
        // The subject is escaped so it stays a single path segment.
        var url = $"{_options.NxtPlatformBaseUrl!.TrimEnd('/')}/v1/users/{Uri.EscapeDataString(token.Subject)}/rights";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"NxtPlatform answered {(int)response.StatusCode}");
        }

        var answer = await response.Content.ReadFromJsonAsync<RightsAnswer>(Json, cancellationToken).ConfigureAwait(false);
        // A null body or a missing tenants map is raised as JsonException, so it takes the
        // degraded path instead of failing the request.
        var tenants = answer?.Tenants ?? throw new JsonException("NxtPlatform's answer has no tenants");
        return new TenantRightsSnapshot(tenants);
    }

    private sealed record RightsAnswer(Dictionary<string, AccessRights>? Tenants);
}

/// <summary>A governed snapshot that could not be had normally, and says why.</summary>
public sealed class DegradedRightsSnapshot(RightsSnapshot inner, string reason) : RightsSnapshot
{
    public override bool Governed => true;

    public override AccessRights ForCompany(DesktopDataLink.Abstractions.CompanyRef company) => inner.ForCompany(company);

    public override AccessRights ForTenant(string tenantId) => inner.ForTenant(tenantId);

    public override string? Reason => reason;
}
