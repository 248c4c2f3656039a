/*
 * Reads a GraphQL request body into memory, checks its JSON envelope, and works out which
 * companies and what access the query demands before anything leaves the connector. After the
 * rights check, the original bytes are handed to the gateway inside an activity scope, not a
 * re-serialized copy, so the exact payload that was classified is the one Business NXT receives.
 * The upstream status, content type and body are then copied to the response. Parsing,
 * classification, the rights check and forwarding run in that order, so an exception from parsing
 * or from the rights check ends the request before it is forwarded.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core.Gateway;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core;

/// <summary>
///     Authorizes the GraphQL demand without interpreting the domain payload,
///     then forwards the request verbatim to Business NXT and returns its answer unchanged.
/// </summary>
public static class NxtGatewayEndpoint
{
    /// <summary>
    /// Names are compared case-sensitively, so a top-level 'Query' is refused as an unknown member
    /// rather than read as 'query'.
    /// </summary>
    private static readonly HashSet<string> AllowedMembers = new(StringComparer.Ordinal)
    {
        "query", "variables", "operationName", "extensions",
    };

    public static async Task HandleAsync(HttpContext http, INxtGateway gateway, RightsCheck rightsCheck, GatewayActivity activity, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        var body = await ReadBodyAsync(http.Request, cancellationToken);
        var request = ParseRequest(body);

        var demand = GraphQlRightsClassifier.Classify(request.Query, request.Variables);
        // These items are set before the rights check, so they are present even when that check
        // throws.
        http.Items["DataLink.Operation"] = demand.IsMutation ? "mutation" : "query";
        // Company numbers are sorted and formatted with the invariant culture, so keys 7 and 3
        // give "3,7". When no company is involved, the item is not set at all.
        if (demand.Companies.Count > 0)
            http.Items["DataLink.Companies"] = string.Join(",",
                demand.Companies.Keys.Order().Select(no => no.ToString(CultureInfo.InvariantCulture)));

        await rightsCheck.EnsureAllowedAsync(demand, cancellationToken);

        var started = Stopwatch.GetTimestamp();
        NxtResponse answer;
        // The scope covers only the forward call and is disposed even if that call throws.
        // IdleWindow reads the same GatewayActivity for mutations in flight and for the last
        // activity time.
        using (activity.Begin(demand.IsMutation))
            answer = await gateway.ForwardAsync(body, cancellationToken);

        var log = loggerFactory.CreateLogger("DesktopDataLink.Gateway");
        log.LogInformation(
            "Forwarded {Operation} for companies [{Companies}] {Access}; Business NXT answered {Status} in {ElapsedMs:0} ms.",
            demand.IsMutation ? "mutation" : "query",
            string.Join(",", demand.Companies.Keys),
            string.Join(",", demand.Companies.Values.Select(a => a.ToString())),
            answer.StatusCode,
            Stopwatch.GetElapsedTime(started).TotalMilliseconds);

        http.Response.StatusCode = answer.StatusCode;
        // Falls back to application/json when the upstream answer names no content type.
        http.Response.ContentType = answer.ContentType ?? "application/json";
        await http.Response.Body.WriteAsync(answer.Body, cancellationToken);
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        // The whole body is buffered because it is parsed here and later forwarded byte for byte.
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }

    /// <summary>
    ///     Parses the GraphQL request envelope. Unknown top-level members are rejected instead of
    ///     silently ignored, and duplicates are rejected before anything is classified or forwarded.
    /// </summary>
    private static (string Query, JsonObject? Variables) ParseRequest(byte[] body)
    {
        try
        {
            return ParseRequestCore(body);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            // Parser errors become a single invalid_request error, and the original exception is
            // not attached.
            throw Invalid("The request body is not valid JSON or repeats a property name.");
        }
    }

    private static (string Query, JsonObject? Variables) ParseRequestCore(byte[] body)
    {
        // An empty body and a body that is the JSON literal null both end up as a non-object and
        // get the same error. A property name repeated exactly already fails in this parse.
        var node = body.Length == 0
            ? null
            : JsonNode.Parse(body, documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = false });
        if (node is not JsonObject envelope)
            throw Invalid("The request body must be a JSON object: {\"query\": \"...\", \"variables\": {...}}.");

        foreach (var (name, _) in envelope)
            if (!AllowedMembers.Contains(name))
                throw Invalid($"The request body may only contain query, variables, operationName and extensions, not '{name}'.");

        EnsureNoCaseInsensitiveDuplicates(envelope);

        if (envelope["query"] is not JsonValue query || !query.TryGetValue<string>(out var queryText))
            throw Invalid("The request body needs a 'query' string.");

        // A missing 'variables' member and an explicit JSON null both mean no variables. Arrays,
        // strings and numbers are refused.
        var variables = envelope["variables"];
        var variablesObject = variables switch
        {
            null => null,
            JsonObject o => o,
            _ => throw Invalid("'variables' must be a JSON object."),
        };

        return (queryText, variablesObject);
    }

    /// <summary>
    ///     Case-sensitive parsing keeps duplicates such as "Query" and "query" as separate members.
    ///     That would let the connector authorize one member while Business NXT resolves the other,
    ///     so such duplicates are refused at every level of the body.
    /// </summary>
    private static void EnsureNoCaseInsensitiveDuplicates(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in o)
                {
                    if (!seenNames.Add(name))
                        throw Invalid($"The request body repeats the property '{name}' with different letter case.");
                    // JSON null values arrive here as null and match no case in the switch, so
                    // they are skipped without a separate check.
                    EnsureNoCaseInsensitiveDuplicates(value!);
                }

                break;

            case JsonArray a:
                foreach (var item in a)
                    EnsureNoCaseInsensitiveDuplicates(item!);
                break;
        }
    }

    private static ConnectorException Invalid(string message) => new("invalid_request", message);
}
