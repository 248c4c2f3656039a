using DesktopDataLink.Abstractions;
using DesktopDataLink.Adapters.BusinessNxt.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Adapters.BusinessNxt;

/// <summary>
/// Wires Business NXT as this provider's gateway. The concrete adapter type is registered as well, so it
/// can be resolved directly alongside its <see cref="INxtGateway"/> registration.
/// </summary>
public static class BusinessNxtGatewayExtensions
{
    /// <summary>Registers the Business NXT gateway and its generic GraphQL forwarding layer.</summary>
    public static IServiceCollection AddBusinessNxtGateway(this IServiceCollection services, IConfiguration configuration)
    {
        var options = new BusinessNxtOptions();
        configuration.GetSection("DataLink:BusinessNxt").Bind(options);
        services.AddSingleton(options);

        // The encrypted session cache is what makes one interactive sign-in last until the
        // refresh token lapses instead of until process shutdown.
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dortania", "DataLink");
        var sessionCachePath = Path.Combine(dataDirectory, "session.dat");
        // A factory is needed because the cache path is a computed string that the container
        // cannot supply on its own.
        services.AddSingleton(sp => new DpapiSessionCache(sessionCachePath, sp.GetRequiredService<ILogger<DpapiSessionCache>>()));
        // Runs on every registration; a file that is locked or denied is left in place and tried
        // again next start.
        TryDelete(Path.Combine(dataDirectory, "access-level.json"));

        services.AddHttpClient("business-nxt");
        services.AddSingleton(sp => new VismaConnectClient(
            sp.GetRequiredService<BusinessNxtOptions>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger<VismaConnectClient>>(),
            sp.GetRequiredService<DpapiSessionCache>()));
        services.AddSingleton<BusinessNxtGraphQLClient>();
        services.AddSingleton<BusinessNxtGateway>();
        // Forwards to the concrete registration so both service types resolve to one shared
        // singleton instance.
        services.AddSingleton<INxtGateway>(sp => sp.GetRequiredService<BusinessNxtGateway>());
        return services;
    }

    /// <summary>Deletes <paramref name="path"/> if present; an in-use or locked file is left behind.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
