/*
 * Runs the GraphQL client and the gateway against a signed-in session whose token and GraphQL
 * endpoints are both delegates. Every GraphQL request is recorded and answered from a scripted
 * list. Connect builds the session, points its GraphQL handler at that list and wraps it in a
 * BusinessNxtGraphQLClient and a BusinessNxtGateway. Each test then asserts on the
 * ConnectorException's code, flag and message, on how many requests went out, or on what the
 * gateway relays. The token handler answers refresh_token grants with a2 and every other grant
 * with a1, so the bearer value shows whether a refresh happened.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Adapters.BusinessNxt;
using Microsoft.Extensions.Logging.Abstractions;

namespace DesktopDataLink.Tests;

[Collection("loopback")]
public sealed class BusinessNxtClientTests
{
    /// <summary>
    /// Default body: a successful answer whose data holds ok=true, which the throttling test reads
    /// back from ExecuteAsync's result.
    /// </summary>
    private const string Data = """{"data":{"ok":true}}""";
    /// <summary>
    /// Every GraphQL request in send order; Connect's handler also uses its count to pick the
    /// scripted answer.
    /// </summary>
    private readonly List<HttpRequestMessage> _sent = [];

    private static HttpResponseMessage Answer(int status, string body = Data)
    {
        var response = HandlerClientFactory.Json((HttpStatusCode)status, body);
        // A zero wait on every answer keeps retry loops from sleeping; the throttling test uses
        // elapsed time to check that this header is obeyed.
        response.Headers.Add("Retry-After", "0");
        return response;
    }

    /// <summary>A signed-in session whose GraphQL requests get the <paramref name="answers"/> in turn, the last one repeated.</summary>
    private async Task<(Nxt, BusinessNxtGraphQLClient, BusinessNxtGateway)> Connect(params Func<HttpResponseMessage>[] answers)
    {
        var nxt = await Nxt.SignedIn(f => Nxt.Tokens(f["grant_type"] == "refresh_token" ? "a2" : "a1", 3600));
        // The answer index is the count after adding, minus one, capped at the last entry: with
        // four answers the 1st to 4th requests get entries 0 to 3, and any later request gets
        // entry 3 again.
        nxt.Graph = r => { _sent.Add(r); return Task.FromResult(answers[Math.Min(_sent.Count, answers.Length) - 1]()); };
        var graph = new BusinessNxtGraphQLClient(nxt.Auth, nxt.Http, nxt.Options, NullLogger<BusinessNxtGraphQLClient>.Instance);
        return (nxt, graph, new BusinessNxtGateway(nxt.Auth, graph, NullLogger<BusinessNxtGateway>.Instance));
    }

    [Fact]
    public async Task A_401_is_refreshed_and_retried_once_only()
    {
        // Every request gets 401, so exactly two requests, with bearers a1 then a2, show a single
        // refresh followed by giving up with unauthorized.
        var (nxt, graph, _) = await Connect(() => Answer(401));

        var e = await Assert.ThrowsAsync<ConnectorException>(() => graph.ExecuteAsync("{ok}", null, default));
        Assert.Equal("unauthorized", e.Code);
        Assert.Single(nxt.Forms, f => f["grant_type"] == "refresh_token");
        Assert.Equal(["a1", "a2"], _sent.Select(r => r.Headers.Authorization!.Parameter));
    }

    [Theory]
    [InlineData(429)]
    [InlineData(503)]
    public async Task Throttling_backs_off_for_Retry_After_then_succeeds(int status)
    {
        // Three throttled answers, then a 200: four requests in all means three retries were made
        // and the fourth answer was read.
        var (_, graph, _) = await Connect(() => Answer(status), () => Answer(status), () => Answer(status), () => Answer(200));
        var clock = Stopwatch.StartNew();

        Assert.True((await graph.ExecuteAsync("{ok}", null, default)).GetProperty("ok").GetBoolean());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), "the 1+2+4 s default back-off was used instead of Retry-After: 0");
        Assert.Equal(4, _sent.Count);
    }

    [Theory]
    [InlineData(403, "forbidden", false, 1)]
    [InlineData(404, "not_found", false, 1)]
    [InlineData(503, "unavailable", true, 5)]
    [InlineData(400, "internal_error", false, 1)]
    public async Task Http_failures_map_to_connector_codes(int status, string code, bool retryable, int requests)
    {
        // Only 503 is retried, until five requests have gone out, and it stays retryable; 403, 404
        // and 400 fail after one request, with 400 mapped to internal_error.
        var (_, graph, _) = await Connect(() => Answer(status, "{}"));

        var e = await Assert.ThrowsAsync<ConnectorException>(() => graph.ExecuteAsync("{ok}", null, default));
        Assert.Equal((code, retryable, requests), (e.Code, e.Retryable, _sent.Count));
    }

    [Theory]
    [InlineData("""{"message":"Failed to execute operation"},{"message":"Column x is unknown"}""", "internal_error", "Column x is unknown", 1)]
    [InlineData("""{"message":"No such order","extensions":{"data":{"status_name":"referenceNotAccepted"}}}""", "invalid_request", "No such order", 1)]
    [InlineData("""{"message":"Bad date","extensions":{"data":{"status_name":"valueNotAccepted"}}}""", "invalid_request", "Bad date", 1)]
    [InlineData("""{"message":"Busy","extensions":{"code":"OUTSTANDING_LIMIT_EXCEEDED"}}""", "unavailable", "rate limiting", 5)]
    [InlineData("""{"message":"Token expired","extensions":{"code":"AUTH_NOT_AUTHORIZED"}}""", "unauthorized", "Token expired", 1)]
    public async Task GraphQL_errors_map_to_connector_codes(string errors, string code, string message, int requests)
    {
        // The $$ raw string splices the errors text in with double braces while single braces stay
        // literal JSON. status_name values map to invalid_request, OUTSTANDING_LIMIT_EXCEEDED is
        // retried like throttling, and a generic leading message gives way to the specific one
        // after it.
        var (_, graph, _) = await Connect(() => Answer(200, $$"""{"errors":[{{errors}}]}"""));

        var e = await Assert.ThrowsAsync<ConnectorException>(() => graph.ExecuteAsync("{ok}", null, default));
        Assert.Equal((code, requests), (e.Code, _sent.Count));
        Assert.Contains(message, e.Message);
        Assert.DoesNotContain("Failed to execute", e.Message);
    }

    [Fact]
    public async Task Forward_relays_the_body_verbatim_and_the_answer_unchanged()
    {
        const string errors = """{"errors":[{"message":"Nope","extensions":{"code":"AUTH"}}]}""";
        byte[]? body = null;
        // Connect gets no answers here, so its handler is replaced below before any request is
        // sent.
        var (nxt, _, gateway) = await Connect();
        // Captures the bytes exactly as sent and checks they carry the first access token. The
        // answer holds GraphQL errors under status 200, so the gateway must pass them through
        // without raising.
        nxt.Graph = async r =>
        {
            body = await r.Content!.ReadAsByteArrayAsync();
            Assert.Equal("Bearer a1", r.Headers.Authorization!.ToString());
            return Answer(200, errors);
        };
        // The extra spaces make any re-serialisation show up as a byte difference.
        var request = Encoding.UTF8.GetBytes("""{ "query" : "{ x }" }""");

        var answer = await gateway.ForwardAsync(request);

        Assert.Equal(request, body);
        Assert.Equal((200, "application/json; charset=utf-8"), (answer.StatusCode, answer.ContentType));
        Assert.Equal(errors, Encoding.UTF8.GetString(answer.Body));
    }

    [Fact]
    public async Task Companies_read_numeric_or_string_ids_and_skip_items_without_one()
    {
        var (_, _, gateway) = await Connect(() => Answer(200, """
            {"data":{"availableCompanies":{"items":[
              {"name":"Acme","vismaNetCompanyId":101,"vismaNetCustomerId":7},
              {"name":" ","vismaNetCompanyId":"102","vismaNetCustomerId":"c8"},
              {"name":"No id","vismaNetCustomerId":9}]}}}
            """));

        // Numeric ids become strings, a blank name falls back to the company id "102", and the
        // item without vismaNetCompanyId is left out.
        Assert.Equal([new("101", "Acme", "7"), new("102", "102", "c8")], await gateway.GetCompaniesAsync());
    }
}
