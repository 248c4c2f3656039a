/*
 * Posts GraphQL requests to the configured endpoint, fetching the bearer token from the
 * Visma.Connect client again on every attempt. ExecuteAsync serialises the adapter's own query,
 * and ForwardAsync resends a caller's bytes untouched. Each method loops with one attempt counter.
 * A 401 on the first attempt gets one token refresh and a resend, and throttling waits by
 * Retry-After or an exponential delay. ExecuteAsync parses the reply, retries GraphQL rate-limit
 * errors, maps failures onto ConnectorException codes and returns a detached data element.
 * ForwardAsync relays status, content type and body, and throws only on a final 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Adapters.BusinessNxt.Auth;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Adapters.BusinessNxt;

/// <summary>
/// GraphQL-over-HTTP client: the adapter's own queries and the generic, unchanged-document forwarding
/// done by <see cref="BusinessNxtGateway"/>. Both send the signed-in user's per-session bearer token,
/// refreshing once on 401 and backing off up to <see cref="MaxRetries"/> times, honouring
/// <c>Retry-After</c>, when throttled. Failures of <see cref="ExecuteAsync"/> are mapped onto a stable
/// <see cref="ConnectorException"/> code; the access token and refresh token are never logged.
/// </summary>
public sealed class BusinessNxtGraphQLClient
{
    /// <summary>
    /// Caps the shared attempt counter, and a refresh also uses up one attempt. With 4, a run with
    /// no refresh can back off at attempts 0 to 3 and then send a fifth request that is final.
    /// </summary>
    private const int MaxRetries = 4;

    private readonly VismaConnectClient _auth;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BusinessNxtOptions _options;
    private readonly ILogger<BusinessNxtGraphQLClient> _logger;

    /// <summary>Wires the token client, the shared <see cref="HttpClient"/> pool, the resolved options, and the log sink.</summary>
    public BusinessNxtGraphQLClient(
        VismaConnectClient auth,
        IHttpClientFactory httpClientFactory,
        BusinessNxtOptions options,
        ILogger<BusinessNxtGraphQLClient> logger)
    {
        _auth = auth;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Posts one GraphQL operation and returns its <c>data</c> element, retrying a once-only 401 (after a
    /// refresh) and backing off on 429/5xx or a rate-limit error up to <see cref="MaxRetries"/> times
    /// (honouring <c>Retry-After</c>). Maps transport failures and any returned <c>errors</c> onto
    /// <see cref="ConnectorException"/>.
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(string query, object? variables, CancellationToken cancellationToken)
    {
        var payload = new { query, variables };
        var attempt = 0;
        while (true)
        {
            // The token is fetched inside the loop so the resend after a successful refresh
            // carries the new token.
            var token = await _auth.GetAccessTokenAsync(cancellationToken);
            // A new message is built on each pass because an HttpRequestMessage cannot be sent
            // twice.
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.EffectiveGraphQlEndpoint)
            {
                Content = JsonContent.Create(payload)
            };

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var client = _httpClientFactory.CreateClient("business-nxt");
            using var response = await client.SendAsync(request, cancellationToken);
            // Refresh is tried only at attempt 0. A 401 after any retry is not transient, so it
            // reaches MapHttpStatus and becomes "unauthorized".
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The token was rejected mid-flight: one refresh and one retry, never looping.
                if (await _auth.TryRefreshAsync(cancellationToken) is not null)
                {
                    attempt++;
                    continue;
                }

                // A null refresh result means no new token, so the request is not sent again.
                throw new ConnectorException("unauthorized", "Business NXT rejected the access token; sign in again.");
            }

            // Covers 429 and every 5xx. Once the cap is reached, the response falls through and
            // MapHttpStatus reports "unavailable".
            if (IsTransientStatus(response.StatusCode) && attempt < MaxRetries)
            {
                await BackoffAsync(response, attempt, cancellationToken);
                attempt++;
                continue;
            }

            // The body is read only after the retry checks, so a response that is retried is never
            // read.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw MapHttpStatus(response.StatusCode, body);
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // GraphQL can answer 200 with an errors array. An empty array counts as success.
            if (root.TryGetProperty("errors", out var errors) &&
                errors.ValueKind == JsonValueKind.Array &&
                errors.GetArrayLength() > 0)
            {
                // A rate limit reported as a GraphQL error code shares the HTTP backoff.
                // BackoffAsync still honours a Retry-After header on this response if it has one.
                if (attempt < MaxRetries && HasRateLimitCode(errors))
                {
                    await BackoffAsync(response, attempt, cancellationToken);
                    attempt++;
                    continue;
                }

                throw MapGraphQlErrors(errors);
            }

            // A missing or null data element is treated as a failure even when no errors were
            // reported.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null)
            {
                throw new ConnectorException("internal_error", "Business NXT returned a response with no data.");
            }

            // Clone detaches the element from the document, which is disposed when this block
            // exits. Without it the caller would hold memory that has already been released.
            return data.Clone();
        }
    }

    /// <summary>
    /// Forwards a raw GraphQL request body without interpreting it, returning the upstream status,
    /// content type, and body bytes for the localhost transport to relay. Carries the same once-only
    /// 401-refresh as <see cref="ExecuteAsync"/> and backs off on 429 up to <see cref="MaxRetries"/> times.
    /// </summary>
    public async Task<NxtResponse> ForwardAsync(ReadOnlyMemory<byte> requestBody, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            var token = await _auth.GetAccessTokenAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.EffectiveGraphQlEndpoint)
            {
                Content = new ReadOnlyMemoryContent(requestBody)
            };

            // ReadOnlyMemoryContent sets no content type, so JSON with UTF-8 is declared here.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var client = _httpClientFactory.CreateClient("business-nxt");
            using var response = await client.SendAsync(request, cancellationToken);
            // Short-circuit order means TryRefreshAsync runs only for a 401 at attempt 0.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && await _auth.TryRefreshAsync(cancellationToken) is not null)
            {
                attempt++;
                continue;
            }

            // Any 401 still here, from a failed refresh or a repeat 401, becomes an exception
            // instead of being relayed.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ConnectorException("unauthorized", "Business NXT rejected the access token; sign in again.");
            }

            // Only 429 is retried here. 5xx responses and GraphQL errors inside 200 bodies go back
            // to the caller unchanged.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < MaxRetries)
            {
                await BackoffAsync(response, attempt, cancellationToken);
                attempt++;
                continue;
            }

            // After the cap, a final 429 is relayed like any other response.
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            return new NxtResponse((int)response.StatusCode, response.Content.Headers.ContentType?.ToString(), bytes);
        }
    }

    private static bool IsTransientStatus(HttpStatusCode status) =>
        status == HttpStatusCode.TooManyRequests || (int)status >= 500;

    private async Task BackoffAsync(HttpResponseMessage response, int attempt, CancellationToken cancellationToken)
    {
        // Only the delta-seconds form of Retry-After is used, and an HTTP-date leaves Delta null.
        // Otherwise attempt 0, 1, 2 and 3 wait 1, 2, 4 and 8 seconds. The 30-second cap would
        // apply only from attempt 5, past MaxRetries.
        TimeSpan delay = response.Headers.RetryAfter?.Delta ??
                         TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt)));

        _logger.LogWarning("Business NXT throttled the request ({Status}); backing off {Delay}s.", (int)response.StatusCode, delay.TotalSeconds);
        await Task.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// Returns true if any entry's extensions.code matches, ignoring case. Entries without
    /// extensions or code are skipped.
    /// </summary>
    private static bool HasRateLimitCode(JsonElement errors)
    {
        foreach (var error in errors.EnumerateArray())
        {
            if (error.TryGetProperty("extensions", out var extensions) &&
                extensions.TryGetProperty("code", out var code) &&
                string.Equals(code.GetString(), "OUTSTANDING_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only 429 and 5xx are built with the extra true argument. An unmapped status carries at most
    /// 200 characters of the body.
    /// </summary>
    private static ConnectorException MapHttpStatus(HttpStatusCode status, string body) => status switch
    {
        HttpStatusCode.Unauthorized => new ConnectorException("unauthorized", "Business NXT rejected the access token; sign in again."),
        HttpStatusCode.Forbidden => new ConnectorException("forbidden", "The signed-in user is not permitted to perform this Business NXT operation."),
        HttpStatusCode.NotFound => new ConnectorException("not_found", "The Business NXT resource was not found."),
        HttpStatusCode.TooManyRequests => new ConnectorException("unavailable", "Business NXT is rate limiting requests; retry shortly.", true),
        _ when (int)status >= 500 => new ConnectorException("unavailable", $"Business NXT is temporarily unavailable ({(int)status}).", true),
        _ => new ConnectorException("internal_error", $"Business NXT returned an unexpected {(int)status} response: {Truncate(body)}")
    };

    /// <summary>
    /// The caller guarantees a non-empty array. If every message is the generic wrapper or missing,
    /// errors[0] is reported.
    /// </summary>
    private static ConnectorException MapGraphQlErrors(JsonElement errors)
    {
        // "Failed to execute operation" is a generic wrapper, so report the first error with a more
        // specific message when there is one.
        var first = errors[0];
        foreach (var error in errors.EnumerateArray())
        {
            if (error.TryGetProperty("message", out var m) &&
                m.GetString() is { } text &&
                !text.Contains("Failed to execute operation", StringComparison.OrdinalIgnoreCase))
            {
                first = error;
                break;
            }
        }

        var message = first.TryGetProperty("message", out var msgEl)
            ? msgEl.GetString() ?? "Business NXT returned a GraphQL error."
            : "Business NXT returned a GraphQL error.";
        string? code = null;
        string? statusName = null;
        if (first.TryGetProperty("extensions", out var ext))
        {
            if (ext.TryGetProperty("code", out var c))
            {
                code = c.GetString();
            }

            // status_name is read only when extensions.data is an object.
            if (ext.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("status_name", out var sn))
            {
                statusName = sn.GetString();
            }
        }

        // Checks run in order: rejected values, then rate limit, then any code containing AUTH or
        // UNAUTHENTICATED, and anything else becomes internal_error.
        if (string.Equals(statusName, "referenceNotAccepted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(statusName, "valueNotAccepted", StringComparison.OrdinalIgnoreCase))
        {
            return new ConnectorException("invalid_request", $"Business NXT rejected a value: {message}");
        }

        if (string.Equals(code, "OUTSTANDING_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase))
        {
            return new ConnectorException("unavailable", "Business NXT is rate limiting requests; retry shortly.", true);
        }

        if (code is not null && (code.Contains("AUTH", StringComparison.OrdinalIgnoreCase) || code.Contains("UNAUTHENTICATED", StringComparison.OrdinalIgnoreCase)))
        {
            return new ConnectorException("unauthorized", message);
        }

        return new ConnectorException("internal_error", $"Business NXT GraphQL error: {message}");
    }

    /// <summary>
    /// Keeps the first 200 UTF-16 characters.
    /// </summary>
    private static string Truncate(string body) => body.Length <= 200 ? body : body[..200];
}
