/*
 * Drives NxtPlatformRightsSource with a FakeTimeProvider and an HTTP handler whose answer the test
 * can swap through _answer, so caching and failure paths run without waiting or a network. Create
 * builds the source with a token provider that yields token a1 for user u-1, unless it is given a
 * failure to throw. The options set a 5-minute cache and a 15-minute stale grace. The tests
 * advance the clock across those bounds and assert on the request count and on each snapshot's
 * rights and Reason.
 */
using System.Net;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core.Rights;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DesktopDataLink.Tests;

public sealed class NxtPlatformRightsSourceTests
{
    /// <summary>
    /// Tenant 5001 may read and write but not delete. 5002 lists only canRead, so its missing flags
    /// read as false.
    /// </summary>
    private const string Answer = """
        {"tenants": {"5001": {"canRead": true, "canWrite": true, "canDelete": false}, "5002": {"canRead": true}}}
        """;

    private readonly FakeTimeProvider _clock = new();
    private readonly RightsOptions _options = new()
    {
        NxtPlatformBaseUrl = "http://rights.test/",
        CacheDuration = TimeSpan.FromMinutes(5),
        StaleGrace = TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// Read anew on each request through the lambda in Create, so reassigning it later changes the
    /// answers that follow.
    /// </summary>
    private Func<HttpRequestMessage, Task<HttpResponseMessage>> _answer =
        _ => Task.FromResult(HandlerClientFactory.Json(HttpStatusCode.OK, Answer));

    private (NxtPlatformRightsSource Source, HandlerClientFactory Http) Create(IUserTokenProvider? tokens = null)
    {
        var http = new HandlerClientFactory(request => _answer(request));
        var source = new NxtPlatformRightsSource(tokens ?? new Tokens(), http, _options,
            NullLogger<NxtPlatformRightsSource>.Instance, _clock);
        return (source, http);
    }

    [Fact]
    public async Task The_platform_answer_becomes_per_tenant_rights_fetched_with_the_users_token()
    {
        var (source, http) = Create();

        var snapshot = await source.GetAsync();

        var request = Assert.Single(http.Requests);
        // The path is built from the base URL and the user id the token provider returned.
        Assert.Equal("http://rights.test/v1/users/u-1/rights", request.RequestUri!.ToString());
        Assert.Equal("Bearer a1", request.Headers.Authorization!.ToString());
        Assert.True(snapshot.Governed);
        Assert.Null(snapshot.Reason);
        // ForCompany looks rights up by the company's tenant, the third CompanyRef value; a tenant
        // absent from the answer gets None.
        Assert.Equal(new AccessRights(true, true, false), snapshot.ForCompany(new CompanyRef("101", "A", "5001")));
        Assert.Equal(AccessRights.ReadOnly, snapshot.ForTenant("5002"));
        Assert.Equal(AccessRights.None, snapshot.ForTenant("5003"));
    }

    [Fact]
    public async Task A_snapshot_is_served_from_memory_within_the_cache_duration_and_refetched_after_it_or_after_invalidation()
    {
        var (source, http) = Create();

        await source.GetAsync();
        // At 4 minutes the 5-minute cache still holds, so only one request is made. At 6 minutes
        // the cache has expired and is refetched, and Invalidate forces a third request.
        _clock.Advance(TimeSpan.FromMinutes(4));
        await source.GetAsync();
        Assert.Single(http.Requests);

        _clock.Advance(TimeSpan.FromMinutes(2));
        await source.GetAsync();
        source.Invalidate();
        await source.GetAsync();
        Assert.Equal(3, http.Requests.Count);
    }

    [Theory]
    [InlineData("status")]
    [InlineData("body")]
    [InlineData("transport")]
    public async Task A_failed_refresh_serves_the_last_snapshot_within_the_grace_and_grants_nothing_beyond_it(string failure)
    {
        var (source, _) = Create();
        await source.GetAsync();
        _answer = _ => failure switch
        {
            "status" => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway)),
            "body" => Task.FromResult(HandlerClientFactory.Json(HttpStatusCode.OK, "{\"users\": 1}")),
            _ => throw new HttpRequestException("connection refused"),
        };

        // At 19 minutes the cache has expired and the refresh fails, but 19 lies within cache plus
        // grace, 5 + 15 = 20 minutes, so the old rights are served with a reason.
        _clock.Advance(TimeSpan.FromMinutes(19));
        var stale = await source.GetAsync();
        Assert.Contains("could not be refreshed", stale.Reason);
        Assert.Equal(AccessRights.ReadOnly, stale.ForTenant("5002"));

        // At 21 minutes that bound is passed: the snapshot stays governed but grants nothing.
        _clock.Advance(TimeSpan.FromMinutes(2));
        var unavailable = await source.GetAsync();
        Assert.True(unavailable.Governed);
        Assert.Contains("unavailable", unavailable.Reason);
        Assert.Equal(AccessRights.None, unavailable.ForTenant("5002"));
    }

    [Fact]
    public async Task With_no_snapshot_yet_a_failure_grants_nothing_and_says_why()
    {
        var (source, _) = Create();
        // With no earlier snapshot to fall back on, a 500 yields no rights, and the reason names
        // the status.
        _answer = _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));

        var snapshot = await source.GetAsync();

        Assert.True(snapshot.Governed);
        Assert.Contains("500", snapshot.Reason);
        Assert.Equal(AccessRights.None, snapshot.ForTenant("5001"));
    }

    [Fact]
    public async Task A_user_who_is_not_signed_in_gets_the_token_providers_error_unchanged()
    {
        // The provider's exception surfaces as the very same instance, and no rights request is
        // sent.
        var signedOut = new ConnectorException("unauthorized", "Sign in first.");
        var (source, http) = Create(new Tokens(signedOut));

        Assert.Same(signedOut, await Assert.ThrowsAsync<ConnectorException>(() => source.GetAsync()));
        Assert.Empty(http.Requests);
    }

    /// <summary>
    /// Returns token a1 for user u-1, or a faulted task carrying the given exception.
    /// </summary>
    private sealed class Tokens(Exception? failure = null) : IUserTokenProvider
    {
        public Task<UserToken> GetTokenAsync(CancellationToken cancellationToken = default) =>
            failure is null ? Task.FromResult(new UserToken("a1", "u-1")) : Task.FromException<UserToken>(failure);
    }
}
