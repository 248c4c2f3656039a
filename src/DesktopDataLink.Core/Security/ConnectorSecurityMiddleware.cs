/*
 * Lets a request through to the rest of the pipeline only if it has no Origin header, targets an
 * allowed host and carries a connector key the instance accepts. The checks run in that order, so
 * a cross-origin or wrong-host request gets 403 even when its key is valid. Only a request that
 * passes all three checks goes on.
 */
using DesktopDataLink.Abstractions;
using Microsoft.AspNetCore.Http;

namespace DesktopDataLink.Core.Security;

public sealed class ConnectorSecurityMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ConnectorInstance _instance;
    private readonly ConnectorOptions _options;

    public ConnectorSecurityMiddleware(RequestDelegate next, ConnectorInstance instance, ConnectorOptions options)
    {
        _next = next;
        _instance = instance;
        _options = options;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;

        // Any Origin header is refused, whatever its value.
        if (request.Headers.ContainsKey("Origin"))
        {
            await DenyAsync(context, StatusCodes.Status403Forbidden, "forbidden", "Cross-origin requests are not permitted.");
            return;
        }

        if (!IsAllowedHost(request.Host.Host))
        {
            await DenyAsync(context, StatusCodes.Status403Forbidden, "forbidden", "Request host is not allowed.");
            return;
        }

        if (!request.Headers.TryGetValue(ConnectorConstants.ApiKeyHeaderName, out var key) ||
            !_instance.MatchesKey(key.ToString()))
        {
            await DenyAsync(context, StatusCodes.Status401Unauthorized, "unauthorized", "A valid connector key is required.");
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Compares the host name without its port, ignoring case.
    /// </summary>
    private bool IsAllowedHost(string host) =>
        _options.AllowedHosts.Contains(host, StringComparer.OrdinalIgnoreCase);

    private async Task DenyAsync(HttpContext context, int statusCode, string code, string message)
    {
        // Denials are never retryable and carry no company.
        await ErrorResponses.WriteAsync(context, statusCode, code, message, false, _instance.InstanceId);
    }
}
