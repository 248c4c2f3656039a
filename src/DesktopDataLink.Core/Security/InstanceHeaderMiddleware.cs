/*
 * Adds the connector's instance id header to each response.
 */
using Microsoft.AspNetCore.Http;

namespace DesktopDataLink.Core.Security;

public sealed class InstanceHeaderMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ConnectorInstance _instance;

    public InstanceHeaderMiddleware(RequestDelegate next, ConnectorInstance instance)
    {
        _next = next;
        _instance = instance;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // Registered before the next middleware runs and applied as headers are sent, so responses
        // written later, error responses included, still carry the header.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers[ConnectorConstants.InstanceHeaderName] = _instance.InstanceId;
            return Task.CompletedTask;
        });

        return _next(context);
    }
}
