using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Core.Discovery;

/// <summary>
/// Hosted lifecycle service which writes the discovery descriptor once the Kestrel server has bound to its
/// endpoints and removes it on a graceful shutdown. Process termination (kill, crash) cannot run the removal
/// step, so a stale descriptor can remain.
/// </summary>
public sealed class DiscoveryLifecycleService : IHostedLifecycleService
{
    private readonly IServer _server;
    private readonly ConnectorInstance _instance;
    private readonly ConnectorOptions _options;
    private readonly ILogger<DiscoveryLifecycleService> _logger;

    private string? _filePath;

    public DiscoveryLifecycleService(
        IServer server,
        ConnectorInstance instance,
        ConnectorOptions options,
        ILogger<DiscoveryLifecycleService> logger)
    {
        _server = server;
        _instance = instance;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Runs after the server has started, which is when the bound addresses are available to
    /// ResolvePort.
    /// </summary>
    public Task StartedAsync(CancellationToken cancellationToken)
    {
        if (!_options.WriteEndpointFile)
        {
            return Task.CompletedTask;
        }

        // Only the default data directory is subject to the legacy-folder migration.
        if (_options.DiscoveryDirectory is null)
        {
            ConnectorPaths.MigrateLegacyDataDirectory();
        }

        // The first address that parses as an absolute URI with a positive port wins. Null when
        // the server exposes no address feature or no address qualifies.
        var port = ResolvePort();

        if (port is null)
        {
            _logger.LogWarning("No loopback address bound; discovery file not written.");
            return Task.CompletedTask;
        }

        var directory = _options.DiscoveryDirectory ?? ConnectorPaths.DefaultDataDirectory();
        // Set only once a port has resolved, so StoppedAsync removes a file only when this start
        // wrote one. It stays null when the endpoint file is disabled or no port was found.
        _filePath = Path.Combine(directory, ConnectorConstants.EndpointFileName);

        var descriptor = new EndpointDescriptor(
            Port: port.Value,
            Key: _instance.ApiKey,
            InstanceId: _instance.InstanceId,
            ProcessId: Environment.ProcessId,
            Protocol: ConnectorConstants.ApiVersion,
            Version: ConnectorVersion.Current,
            StartedUtc: _instance.StartedUtc);

        EndpointFileWriter.Write(_filePath, descriptor);

        _logger.LogInformation("Discovery file written to {Path} (port {Port}).", _filePath, port.Value);
        return Task.CompletedTask;
    }

    public Task StoppedAsync(CancellationToken cancellationToken)
    {
        if (_filePath is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // File.Delete does not throw when the file is already gone. Only IOException is
            // caught, so an access error still propagates.
            File.Delete(_filePath);
        }
        catch (IOException exception)
        {
            _logger.LogWarning(exception, "Failed to remove discovery file {Path}.", _filePath);
        }

        return Task.CompletedTask;
    }

    private int? ResolvePort()
    {
        if (_server.Features.Get<IServerAddressesFeature>()?.Addresses is not { } addresses)
        {
            return null;
        }

        foreach (var address in addresses)
        {
            // A port of 0 or below is not a concrete bound port, so such an address is skipped.
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Port > 0)
            {
                return uri.Port;
            }
        }

        return null;
    }

    // The remaining lifecycle points are unused: discovery is written after the socket is bound (StartedAsync)
    // and removed on graceful shutdown (StoppedAsync).
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
