using System.Windows.Forms;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core;
using DesktopDataLink.Core.Update;
using DesktopDataLink.Host.Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Host;

/// <summary>
/// The connector's desktop-side interface, delivered as a notification-area icon.
///
/// The connector itself remains fully usable without it: if the tray UI fails, the connector
/// keeps running headless.
///
/// The UI runs on its own STA thread with its own Win32 message loop, independent of the host's
/// thread pool.
/// </summary>
internal sealed class TrayIconService : IHostedService
{
    private readonly INxtGateway _adapter;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly UpdateCoordinator _updates;
    private readonly ConnectorOptions _connectorOptions;
    private readonly ILogger<TrayIconService> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Continuations run asynchronously so StopAsync does not resume on the tray's UI thread.
    /// </summary>
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _uiThread;
    private TrayApplicationContext? _context;
    private bool _stopRequested;

    public TrayIconService(
        INxtGateway adapter,
        IHostApplicationLifetime lifetime,
        UpdateCoordinator updates,
        ConnectorOptions connectorOptions,
        ILogger<TrayIconService> logger)
    {
        _adapter = adapter;
        _lifetime = lifetime;
        _updates = updates;
        _connectorOptions = connectorOptions;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _uiThread = new Thread(RunTray)
        {
            IsBackground = true,
            Name = "DataLink.Tray",
        };
        // WinForms requires STA, and it must be set before Start.
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        TrayApplicationContext? context;
        Thread? thread;
        bool alreadyStopping;
        lock (_gate)
        {
            alreadyStopping = _stopRequested;
            _stopRequested = true;
            context = _context;
            thread = _uiThread;
        }

        // StartAsync never ran, so there is nothing to wait for.
        if (thread is null)
        {
            return;
        }

        if (!alreadyStopping)
        {
            // Only the first stop call signals shutdown. A null context means the thread has not
            // published one yet and will see the flag itself.
            context?.ShutDown();
        }

        try
        {
            await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // Host shutdown must not wait on UI; the thread will wind down asynchronously.
            _logger.LogDebug(ex, "Stopped waiting for the tray UI thread; continuing host shutdown.");
        }
    }

    /// <summary>Where the Help action points, if the options supply an address for it.</summary>
    private string? DocumentationUrl()
        => string.IsNullOrWhiteSpace(_connectorOptions.DocumentationUrl) ? null : _connectorOptions.DocumentationUrl;

    private void RunTray()
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetHighDpiMode(HighDpiMode.SystemAware);

            var context = new TrayApplicationContext(
                _adapter, _lifetime, _updates, DocumentationUrl(), _connectorOptions.EnvironmentTag, _logger);
            lock (_gate)
            {
                // StopAsync may run before the context is published here; checking the flag under
                // the same lock means the thread then disposes its own context and exits, and a
                // context that is published is always seen by StopAsync.
                if (_stopRequested)
                {
                    context.Dispose();
                    return;
                }

                _context = context;
            }

            Application.Run(context);
            context.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The system-tray UI thread terminated unexpectedly; the connector keeps running headless.");
        }
        finally
        {
            // Runs on every path, including the early return and a crash, so StopAsync never waits
            // on a thread that is gone.
            _stopped.TrySetResult();
        }
    }
}
