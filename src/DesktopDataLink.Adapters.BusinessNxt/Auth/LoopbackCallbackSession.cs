/*
 * Runs a short-lived Kestrel web app on a loopback port to catch an authorization redirect.
 * StartAsync tries each candidate redirect URI in turn. For each one it builds an app that listens
 * on IPv4 loopback, and on IPv6 loopback where supported, with TLS when the certificate callback
 * supplies a certificate. It maps a GET handler on the URI's path. That handler completes a shared
 * TaskCompletionSource with the query's code, state, error and error_description, and answers with
 * an HTML page whose text comes from LoopbackCompletionPageTextProvider. Callers then await
 * WaitAsync, which yields the first callback or is cancelled by timeout or token, and dispose the
 * session to stop the listener.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DesktopDataLink.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Adapters.BusinessNxt.Auth;

/// <summary>
/// Product text for the page the browser sees after Business NXT redirects back to the loopback
/// listener. Defaults keep it an ordinary localizable UI string until a host binds a provider.
/// </summary>
public sealed record LoopbackCompletionPageText(
    string HtmlLanguage,
    string SuccessTitle,
    string SuccessDetail,
    string FailedTitleFormat,
    string ProviderRejectedDetail);

/// <summary>
/// Holds one process-wide factory for the page text, so Configure changes the text for every
/// session built after the call.
/// </summary>
public static class LoopbackCompletionPageTextProvider
{
    /// <summary>
    /// These default strings are repeated word for word in the fallback inside Current.
    /// </summary>
    private static Func<LoopbackCompletionPageText> _current = () => new(
        "en",
        "Signed in to Business NXT",
        "You can close this window and return to Excel.",
        "Sign-in failed: {0}",
        "The provider rejected the sign-in request.");

    public static void Configure(Func<LoopbackCompletionPageText> current)
        => _current = current ?? throw new ArgumentNullException(nameof(current));

    /// <summary>
    /// If a configured factory throws, the page falls back to the default English text, so the
    /// browser still receives a response.
    /// </summary>
    internal static LoopbackCompletionPageText Current()
    {
        try { return _current(); }
        catch { return new LoopbackCompletionPageText("en", "Signed in to Business NXT", "You can close this window and return to Excel.", "Sign-in failed: {0}", "The provider rejected the sign-in request."); }
    }
}

/// <summary>
/// Each field holds the matching query-string value, or null when that parameter is absent.
/// </summary>
internal sealed record CallbackResult(string? Code, string? State, string? Error, string? ErrorDescription);

/// <summary>
/// Binds the configured loopback URI and returns the first authorization callback it receives.
/// The first configured port that can be bound wins: it is already registered with Business NXT,
/// so no other local flow can use the same redirect URI.
/// </summary>
internal sealed class LoopbackCallbackSession : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly TaskCompletionSource<CallbackResult> _completion;

    private LoopbackCallbackSession(string redirectUri, WebApplication app, TaskCompletionSource<CallbackResult> completion)
    {
        RedirectUri = redirectUri;
        _app = app;
        _completion = completion;
    }

    public string RedirectUri { get; }

    /// <param name="candidateRedirectUris">
    /// Every URI this provider has registered, tried in order until one binds its port. Callers resolve:
    /// explicitly configured value → HttpListener reservation on this machine → the conventional default.
    /// </param>
    public static async Task<LoopbackCallbackSession> StartAsync(
        IReadOnlyList<string> candidateRedirectUris,
        Func<Uri, X509Certificate2?> certificateFor,
        CancellationToken cancellationToken)
    {
        // An empty list is rejected up front, so the final error always has at least one port to
        // report.
        if (candidateRedirectUris.Count == 0)
            throw new ArgumentException("At least one candidate redirect URI is required.", nameof(candidateRedirectUris));

        // Only port-conflict failures are kept here; the last one becomes the inner exception when
        // every candidate is busy.
        Exception? lastBindError = null;
        foreach (var candidate in candidateRedirectUris)
        {
            var redirectUri = new Uri(candidate);
            // A null certificate means the listener serves plain HTTP on that port.
            var certificate = certificateFor(redirectUri);

            // Each candidate gets its own app because the Kestrel endpoints are fixed once the app
            // is built.
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, redirectUri.Port, listen =>
                {
                    if (certificate is not null) listen.UseHttps(certificate);
                });
                // "localhost" resolves to both 127.0.0.1 and ::1; without a listener on ::1 the browser's
                // first redirect attempt can hang until it falls back to IPv4.
                if (Socket.OSSupportsIPv6)
                {
                    kestrel.Listen(IPAddress.IPv6Loopback, redirectUri.Port, listen =>
                    {
                        if (certificate is not null) listen.UseHttps(certificate);
                    });
                }
            });

            var app = builder.Build();
            // RunContinuationsAsynchronously stops the code awaiting WaitAsync from running inline
            // inside the request handler.
            var completion = new TaskCompletionSource<CallbackResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            app.MapGet(redirectUri.AbsolutePath, (HttpContext context) =>
            {
                var query = context.Request.Query;
                var result = new CallbackResult(query["code"], query["state"], query["error"], query["error_description"]);
                // TrySetResult means only the first callback counts; later requests still get a
                // page but leave the result unchanged.
                completion.TrySetResult(result);
                return Results.Content(CompletionHtml(result.Error, result.ErrorDescription), "text/html; charset=utf-8");
            });

            try
            {
                await app.StartAsync(cancellationToken).ConfigureAwait(false);
                // The session reports the candidate string exactly as given, not the normalized
                // form of the parsed Uri.
                return new LoopbackCallbackSession(candidate, app, completion);
            }
            catch (Exception ex) when (IsPortUnavailable(ex))
            {
                lastBindError = ex;
                await app.DisposeAsync().ConfigureAwait(false);
                // Fall through to the next candidate instead of failing while another registered port is free.
            }
            catch
            {
                // Any other failure, including cancellation, disposes this app and propagates at
                // once without trying the remaining candidates.
                await app.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        // For example, candidates on ports 5000 and 5001 produce "(5000, 5001)" in the message.
        var ports = string.Join(", ", candidateRedirectUris.Select(uri => new Uri(uri).Port));
        throw new ConnectorException(
            code: "unavailable",
            message: $"Could not bind any configured loopback callback port ({ports}); all are already in use. Close whatever is holding the port, or register and configure an additional port.",
            retryable: true,
            innerException: lastBindError);
    }

    public async Task<CallbackResult> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source fires on either the caller's token or the timeout, whichever comes
        // first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        // On cancellation the task is marked cancelled and the await throws; if a callback already
        // arrived, TrySetCanceled does nothing and the result is returned.
        using var registration = timeoutSource.Token.Register(static state => ((TaskCompletionSource<CallbackResult>)state!).TrySetCanceled(), _completion);
        return await _completion.Task.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed so the listeners shut down through the normal
        // stop path.
        await _app.StopAsync(CancellationToken.None).ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private static bool IsPortUnavailable(Exception ex)
    {
        // Walks the inner-exception chain because the socket error can arrive wrapped in other
        // exceptions.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket &&
                socket.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
            {
                return true;
            }

            // Matched by type name rather than by type reference.
            if (current.GetType().Name == "AddressInUseException") return true;
        }

        return false;
    }

    private static string CompletionHtml(string? error, string? errorDescription)
    {
        var pageText = LoopbackCompletionPageTextProvider.Current();
        var ok = string.IsNullOrEmpty(error);
        // For example, error "access_denied" with the default format gives the title "Sign-in
        // failed: access_denied".
        var title = ok
            ? pageText.SuccessTitle
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, pageText.FailedTitleFormat, error);
        // The provider's own error_description is shown when present; otherwise the generic
        // rejection text is used.
        var detail = ok
            ? pageText.SuccessDetail
            : errorDescription ?? pageText.ProviderRejectedDetail;
        // Every dynamic value is HTML-encoded because the error and its description come straight
        // from the query string.
        return $$"""
        <!doctype html>
        <html lang="{{WebUtility.HtmlEncode(pageText.HtmlLanguage)}}">
        <head><meta charset="utf-8"><title>Dortania Data Link — {{WebUtility.HtmlEncode(title)}}</title></head>
        <body style="font-family: Segoe UI, system-ui, sans-serif; background:#0f172a; color:#e2e8f0; display:flex; height:100vh; margin:0; align-items:center; justify-content:center;">
          <div style="text-align:center; max-width:28rem; padding:2rem;">
            <div style="font-size:2.5rem; margin-bottom:1rem;">{{(ok ? "✓" : "⚠")}}</div>
            <h1 style="font-size:1.25rem; margin:0 0 .5rem;">{{WebUtility.HtmlEncode(title)}}</h1>
            <p style="opacity:.75; margin:0;">{{WebUtility.HtmlEncode(detail)}}</p>
          </div>
        </body>
        </html>
        """;
    }
}
