using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Observability;

/// <summary>
/// The connector's logs go to daily files in <see cref="ConnectorPaths.DefaultLogDirectory"/> (the folder the tray
/// opens), with one line per API request, including what a gateway request targeted.
/// </summary>
public static class ConnectorObservabilityExtensions
{
    public static WebApplicationBuilder AddConnectorObservability(this WebApplicationBuilder builder)
    {
        // The log folder lives in the data folder: move a pre-rename data folder before the logs create a new one.
        ConnectorPaths.MigrateLegacyDataDirectory();
        builder.Logging.AddFile(
            Path.Combine(ConnectorPaths.DefaultLogDirectory(), "datalink-{Date}.log"),
            levelOverrides: new Dictionary<string, LogLevel> { ["Microsoft"] = LogLevel.Warning });
        builder.Services.AddTransient<IStartupFilter, RequestLogStartupFilter>();
        return builder;
    }

    /// <summary>Runs first, so the line also records requests that the guard or the rights check refused.</summary>
    private sealed class RequestLogStartupFilter(ILoggerFactory loggerFactory) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            var logger = loggerFactory.CreateLogger("DesktopDataLink.Requests");
            app.Use(async (HttpContext context, RequestDelegate nextMiddleware) =>
            {
                var started = Stopwatch.GetTimestamp();
                try
                {
                    // Registered before next(app), this middleware wraps everything the
                    // application adds later.
                    await nextMiddleware(context);
                }
                finally
                {
                    // Logged in finally, so a request whose later middleware threw still gets a
                    // line, with whatever status had been set by then.
                    logger.LogInformation(
                        "{Method} {Path} answered {Status} in {ElapsedMs:0} ms (operation {Operation}, companies [{Companies}]).",
                        context.Request.Method,
                        context.Request.Path.Value,
                        context.Response.StatusCode,
                        Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                        context.Items["DataLink.Operation"] ?? "-",
                        context.Items["DataLink.Companies"] ?? string.Empty);
                }
            });
            next(app);
        };
    }
}
