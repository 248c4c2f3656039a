/*
 * Writes error bodies in one of two shapes, chosen by request path. Gateway requests under /v1/nxt
 * get a GraphQL-style document holding a single error, and other requests get a ConnectorError.
 * Both middlewares route their failures through WriteAsync, and StatusForCode maps the shared
 * error codes to HTTP statuses.
 */
using DesktopDataLink.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace DesktopDataLink.Core.Security;

public static class ErrorResponses
{
    public const string GatewayPathPrefix = "/v1/nxt";

    public static bool IsGatewayRequest(HttpContext context)
    {
        // Matches whole path segments and ignores case, so "/v1/nxt/graphql" qualifies and
        // "/v1/nxtra" does not.
        return context.Request.Path.StartsWithSegments(GatewayPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static Task WriteAsync(
        HttpContext context,
        int statusCode,
        string code,
        string message,
        bool retryable,
        string instanceId,
        string? company = null)
    {
        // Set before any body is written, because writing starts the response and fixes its
        // status.
        context.Response.StatusCode = statusCode;

        if (!IsGatewayRequest(context))
        {
            // This shape has no company field, so the company argument is dropped here.
            var error = new ConnectorError(code, message, retryable, instanceId);
            return context.Response.WriteAsJsonAsync(error);
        }

        // Extensions is metadata-only, so the company a failure was scoped
        // to survives without leaking in the message itself.
        var extensions = new Dictionary<string, object?>
        {
            ["code"] = code,
            ["retryable"] = retryable,
            ["instanceId"] = instanceId
        };
        if (company is not null)
        {
            extensions["company"] = company;
        }

        var body = new GraphQlErrorResponse(
        [
            new GraphQlError(message, extensions),
        ]);

        return context.Response.WriteAsJsonAsync(body);
    }

    /// <summary>
    /// Any code outside this table, including "internal_error", maps to 500.
    /// </summary>
    public static int StatusForCode(string code) => code switch
    {
        "invalid_request" => StatusCodes.Status400BadRequest,
        "unauthorized" => StatusCodes.Status401Unauthorized,
        "forbidden" => StatusCodes.Status403Forbidden,
        "not_found" => StatusCodes.Status404NotFound,
        "conflict" => StatusCodes.Status409Conflict,
        "unavailable" => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status500InternalServerError
    };

    private sealed record GraphQlErrorResponse(IReadOnlyList<GraphQlError> Errors);

    private sealed record GraphQlError(string Message, IReadOnlyDictionary<string, object?> Extensions);
}
