/*
 * Wraps the rest of the pipeline and turns exceptions into error responses. A ConnectorException
 * keeps its code, message, retry flag and company, and its status comes from
 * ErrorResponses.StatusForCode. Any other exception becomes a generic 500 "internal_error", and
 * its details go only to the log.
 */
using System.Text.Json;
using DesktopDataLink.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Security;

public sealed class ConnectorErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ConnectorInstance _instance;
    private readonly ILogger<ConnectorErrorHandlingMiddleware> _logger;

    public ConnectorErrorHandlingMiddleware(
        RequestDelegate next,
        ConnectorInstance instance,
        ILogger<ConnectorErrorHandlingMiddleware> logger)
    {
        _next = next;
        _instance = instance;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (ConnectorException ex)
        {
            _logger.LogWarning("Connector error {Code}: {Message}", ex.Code, ex.Message);
            // For example, a code of "conflict" yields 409, and an unrecognised code yields 500.
            await WriteAsync(context, ErrorResponses.StatusForCode(ex.Code), ex.Code, ex.Message, ex.Retryable, ex.Company);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The client disconnected; there is no one left to answer.
        }
        catch (Exception ex)
        {
            // Cancellation that the client did not cause by disconnecting reaches this branch and
            // is reported as a 500.
            _logger.LogError(ex, "Unhandled connector error");
            await WriteAsync(context, StatusCodes.Status500InternalServerError,
                "internal_error", "An unexpected error occurred.", retryable: false, company: null);
        }
    }

    private async Task WriteAsync(
        HttpContext context,
        int statusCode,
        string code,
        string message,
        bool retryable,
        string? company)
    {
        // Once headers are sent the status can no longer change and Clear would throw, so here the
        // failure is only logged.
        if (context.Response.HasStarted)
        {
            return;
        }

        // Discards the status and headers the failed handler had already set before the error
        // document is written.
        context.Response.Clear();
        await ErrorResponses.WriteAsync(context, statusCode, code, message, retryable, _instance.InstanceId, company);
    }
}
