/*
 * Checks three things: which rights a GraphQL request demands, how the /v1/nxt endpoint screens a
 * request envelope before forwarding it, and how error bodies and statuses are written. Classify
 * runs GraphQlRightsClassifier and renders its RightsDemand as a sorted string such as
 * "c1=Delete;M", so each case states the expected demand per company and tenant. Post drives
 * NxtGatewayEndpoint.HandleAsync with a RightsCheck over UngovernedRightsSource and a
 * CompanyDirectory fed by RulesTestGateway. That gateway records the forwarded bytes and returns a
 * set answer.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core;
using DesktopDataLink.Core.Gateway;
using DesktopDataLink.Core.Rights;
using DesktopDataLink.Core.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace DesktopDataLink.Tests;

public class GatewayRulesTests
{
    /// <summary>
    /// A mutation that passes its query text and arguments to asyncQuery through the variables q
    /// and a. Putting it inside its own a argument builds the chain used by the depth-limit test.
    /// </summary>
    private const string Nest = "mutation($q:String,$a:Dictionary){asyncQuery(query:$q,args:$a)}";

    /// <summary>
    /// Lists companies, then tenants, each ordered by key, then M for a mutation, all joined by
    /// semicolons. A request that demands nothing, such as __schema, renders as an empty string.
    /// </summary>
    private static string Show(RightsDemand d) => string.Join(";",
        d.Companies.OrderBy(p => p.Key).Select(p => $"c{p.Key}={p.Value}")
            .Concat(d.Tenants.OrderBy(p => p.Key).Select(p => $"t{p.Key}={p.Value}"))
            .Concat(d.IsMutation ? ["M"] : Array.Empty<string>()));

    private static string Classify(string query, string? vars = null) =>
        Show(GraphQlRightsClassifier.Classify(query, vars is null ? null : JsonNode.Parse(vars)!.AsObject()));

    /// <summary>
    /// A plain read needs Read, and a root ending in _delete needs Delete. Processings that only
    /// view stay Read, while a further step such as finish needs Write. Any other mutation under
    /// useCompany needs Write, even __typename or an empty selection. Levels from several
    /// operations on one company combine into "Read, Write, Delete". asyncQuery's query string is
    /// classified with its args as variables, which yields company 7.
    /// </summary>
    [Theory]
    [InlineData("{useCompany(no:5){a}}", "c5=Read")]
    [InlineData("{useCustomer(no:9){a}}", "t9=Read")]
    [InlineData("{__schema{types{name}}}", "")]
    [InlineData("mutation{asyncQuery_delete(name:\"j\")}", "M")]
    [InlineData("mutation{useCompany(no:1){order_delete{x}}}", "c1=Delete;M")]
    [InlineData("mutation{useCompany(no:1){viewerCompany_processings{viewDocuments{x}}}}", "c1=Read;M")]
    [InlineData("mutation{useCompany(no:1){viewerCompany_processings{viewDocuments{x} finish{x}}}}", "c1=Write;M")]
    [InlineData("mutation{useCompany(no:1){order_create{x}}}", "c1=Write;M")]
    [InlineData("mutation{useCompany(no:1){__typename}}", "c1=Write;M")]
    [InlineData("mutation{useCompany(no:1)}", "c1=Write;M")]
    [InlineData("query Q{useCompany(no:1){x}} mutation M{useCompany(no:1){a_delete{x} b_update{x}}}", "c1=Read, Write, Delete;M")]
    [InlineData("mutation{...F} fragment F on Mutation{useCompany(no:2){a_delete{x}}}", "c2=Delete;M")]
    [InlineData("{... on Query{useCompany(no:3){a}}}", "c3=Read")]
    [InlineData("mutation{asyncQuery(query:\"query($n:Int){useCompany(no:$n){a}}\",args:{n:7})}", "c7=Read;M")]
    public void Classify_attributes_each_root_to_its_target(string query, string expected) =>
        Assert.Equal(expected, Classify(query));

    /// <summary>
    /// With no variables, the declared default 4 is used; a supplied n=6 wins over it.
    /// </summary>
    [Theory]
    [InlineData(null, "c4=Read")]
    [InlineData("{\"n\":6}", "c6=Read")]
    public void Classify_prefers_variables_over_declared_defaults(string? vars, string expected) =>
        Assert.Equal(expected, Classify("query($n:Int=4){useCompany(no:$n){a}}", vars));

    /// <summary>
    /// invalid_request covers: unparsable text, a document of fragments only, undefined,
    /// self-referencing or duplicate fragments, a no that is missing, has no value or is not an
    /// integer, and asyncQuery without query or with non-object args. forbidden covers: an unknown
    /// root such as erpTable, a mutation root outside useCompany, a mutation on useCustomer, and
    /// any subscription.
    /// </summary>
    [Theory]
    [InlineData(" ", "invalid_request")]
    [InlineData("{useCompany(no:1){a}", "invalid_request")]
    [InlineData("fragment F on Query{a}", "invalid_request")]
    [InlineData("{erpTable{a}}", "forbidden")]
    [InlineData("mutation{order_create{x}}", "forbidden")]
    [InlineData("mutation{useCustomer(no:1){a}}", "forbidden")]
    [InlineData("subscription{availableCompanies{a}}", "forbidden")]
    [InlineData("{...F}", "invalid_request")]
    [InlineData("{...F} fragment F on Query{...F}", "invalid_request")]
    [InlineData("{...F} fragment F on Query{a} fragment F on Query{b}", "invalid_request")]
    [InlineData("{useCompany{a}}", "invalid_request")]
    [InlineData("query($n:Int){useCompany(no:$n){a}}", "invalid_request")]
    [InlineData("{useCompany(no:1.5){a}}", "invalid_request")]
    [InlineData("mutation{asyncQuery(args:{})}", "invalid_request")]
    [InlineData("mutation{asyncQuery(query:\"{__typename}\",args:5)}", "invalid_request")]
    public void Classify_refuses(string query, string code) =>
        Assert.Equal(code, Assert.Throws<ConnectorException>(() => Classify(query)).Code);

    /// <summary>
    /// Each level wraps the innermost read in one more asyncQuery hop through the a variable. With
    /// two levels it still resolves to c1=Read;M; three levels pass the depth limit and are refused
    /// as forbidden.
    /// </summary>
    [Theory]
    [InlineData(2, null)]
    [InlineData(3, "forbidden")]
    public void Classify_follows_asyncQuery_args_up_to_the_depth_limit(int levels, string? code)
    {
        var vars = new JsonObject { ["q"] = "{useCompany(no:1){a}}" };
        for (var i = 0; i < levels; i++) vars = new JsonObject { ["q"] = Nest, ["a"] = vars };
        var error = Record.Exception(() => GraphQlRightsClassifier.Classify(Nest, vars));
        Assert.Equal(code, (error as ConnectorException)?.Code);
        if (code is null) Assert.Equal("c1=Read;M", Show(GraphQlRightsClassifier.Classify(Nest, vars)));
    }

    /// <summary>
    /// The response body is a MemoryStream so relayed bytes can be read back. A ConnectorException
    /// from HandleAsync reaches the caller, which is how the refusal tests observe it.
    /// </summary>
    private static async Task<DefaultHttpContext> Post(RulesTestGateway gateway, byte[] body)
    {
        var http = new DefaultHttpContext();
        http.Request.Body = new MemoryStream(body);
        http.Response.Body = new MemoryStream();
        await NxtGatewayEndpoint.HandleAsync(http, gateway,
            new RightsCheck(new UngovernedRightsSource(), new CompanyDirectory(gateway)),
            new GatewayActivity(), NullLoggerFactory.Instance, CancellationToken.None);
        return http;
    }

    /// <summary>
    /// The body must be a JSON object with a string query and only known members. It is refused for
    /// duplicate members, for keys that differ only by case anywhere inside variables or
    /// extensions, or for non-object variables. Forwarded staying null shows these checks run
    /// before the gateway is called.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"query\":\"{__typename}\",\"foo\":1}")]
    [InlineData("{\"query\":\"{__typename}\",\"query\":\"{__typename}\"}")]
    [InlineData("{\"query\":\"{__typename}\",\"variables\":{\"n\":1,\"N\":2}}")]
    [InlineData("{\"query\":\"{__typename}\",\"extensions\":{\"a\":[{\"x\":1,\"X\":2}]}}")]
    [InlineData("{\"query\":\"{__typename}\",\"variables\":[1]}")]
    [InlineData("{\"variables\":{}}")]
    [InlineData("{\"query\":5}")]
    public async Task Endpoint_refuses_a_malformed_envelope_without_forwarding(string body)
    {
        var gateway = new RulesTestGateway();
        var error = await Assert.ThrowsAsync<ConnectorException>(() => Post(gateway, Encoding.UTF8.GetBytes(body)));
        Assert.Equal("invalid_request", error.Code);
        Assert.Null(gateway.Forwarded);
    }

    [Fact]
    public async Task Endpoint_forwards_verbatim_and_relays_the_answer_unchanged()
    {
        // The odd spacing, the null operationName and the escaped é would reveal any re-encoding.
        // The aliased roots name companies 12 and then 5.
        var body = Encoding.UTF8.GetBytes(
            "{ \"query\" : \"{a:useCompany(no:12){x} b:useCompany(no:5){x}}\",\n \"operationName\":null, \"extensions\":{\"k\":\"\\u00e9\"} }");
        // A 207 with an unusual content type proves that status, type and body are copied from the
        // gateway's answer as given.
        var gateway = new RulesTestGateway { Answer = new(207, "application/graphql-response+json", "{\"data\" : 1}"u8.ToArray()) };
        var http = await Post(gateway, body);
        Assert.Equal(body, gateway.Forwarded);
        Assert.Equal(207, http.Response.StatusCode);
        Assert.Equal("application/graphql-response+json", http.Response.ContentType);
        Assert.Equal(gateway.Answer.Body, ((MemoryStream)http.Response.Body).ToArray());
        // The endpoint records the operation kind and the companies in HttpContext.Items. The ids
        // come out as 5 then 12, not in query order.
        Assert.Equal("query", http.Items["DataLink.Operation"]);
        Assert.Equal("5,12", http.Items["DataLink.Companies"]);
    }

    /// <summary>
    /// The call is identical in both uses except for the path, so the following tests show that the
    /// body shape depends on the request path alone.
    /// </summary>
    private static async Task<JsonElement> WriteError(string path, string? company)
    {
        var http = new DefaultHttpContext();
        http.Request.Path = path;
        http.Response.Body = new MemoryStream();
        await ErrorResponses.WriteAsync(http, 403, "forbidden", "No.", true, "inst-1", company);
        Assert.Equal(403, http.Response.StatusCode);
        return JsonDocument.Parse(((MemoryStream)http.Response.Body).ToArray()).RootElement;
    }

    [Fact]
    public async Task ErrorResponses_uses_the_GraphQL_error_shape_under_the_gateway()
    {
        var root = await WriteError("/v1/nxt", "42");
        var error = Assert.Single(root.GetProperty("errors").EnumerateArray());
        Assert.Equal("No.", error.GetProperty("message").GetString());
        // Under /v1/nxt the error is a one-entry GraphQL errors array, whose extensions carry
        // code, retryable, instanceId and the company.
        Assert.Equal("""{"code":"forbidden","retryable":true,"instanceId":"inst-1","company":"42"}""",
            error.GetProperty("extensions").GetRawText());
    }

    [Fact]
    public async Task ErrorResponses_uses_the_JSON_error_body_elsewhere()
    {
        var root = await WriteError("/v1/companies", "42");
        // Elsewhere the body is a flat object and leaves out the company, even though one was
        // passed.
        Assert.Equal("""{"code":"forbidden","message":"No.","retryable":true,"instanceId":"inst-1"}""", root.GetRawText());
    }

    [Theory]
    [InlineData("invalid_request", 400)]
    [InlineData("unauthorized", 401)]
    [InlineData("forbidden", 403)]
    [InlineData("not_found", 404)]
    [InlineData("conflict", 409)]
    [InlineData("unavailable", 503)]
    [InlineData("internal_error", 500)]
    public void ErrorResponses_maps_codes_to_statuses(string code, int status) =>
        Assert.Equal(status, ErrorResponses.StatusForCode(code));
}

/// <summary>
/// Reports always signed in and returns the fixed companies given to it. ForwardAsync keeps a copy
/// of the forwarded bytes and returns Answer, which a test may replace beforehand.
/// </summary>
internal sealed class RulesTestGateway(params CompanyRef[] companies) : INxtGateway
{
    /// <summary>
    /// Stays null until ForwardAsync runs, so it tells whether a request got past the endpoint's
    /// checks.
    /// </summary>
    public byte[]? Forwarded;
    public NxtResponse Answer = new(200, "application/json", "{}"u8.ToArray());
    public Task<AuthStatus> GetAuthStatusAsync(CancellationToken ct = default) => Task.FromResult(new AuthStatus(true));
    public Task<IReadOnlyList<CompanyRef>> GetCompaniesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CompanyRef>>(companies);
    public Task<NxtResponse> ForwardAsync(ReadOnlyMemory<byte> body, CancellationToken ct = default)
    {
        Forwarded = body.ToArray();
        return Task.FromResult(Answer);
    }
}
