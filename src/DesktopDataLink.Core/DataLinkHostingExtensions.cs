using System.Net;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core.Contracts;
using DesktopDataLink.Core.Discovery;
using DesktopDataLink.Core.Gateway;
using DesktopDataLink.Core.Rights;
using DesktopDataLink.Core.Security;
using DesktopDataLink.Core.Update;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopDataLink.Core;

/// <summary>The local API: its services, its middleware and its routes.</summary>
public static class DataLinkHostingExtensions
{
    public static WebApplicationBuilder AddDataLink(this WebApplicationBuilder builder)
    {
        var configuration = builder.Configuration;
        var services = builder.Services;

        var options = configuration.GetSection("DataLink").Get<ConnectorOptions>() ?? new ConnectorOptions();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port));

        var rights = configuration.GetSection("DataLink:Rights").Get<RightsOptions>() ?? new RightsOptions();
        rights.Kind = RightsOptions.Resolve(rights.Source);

        services.AddSingleton(options);
        services.AddSingleton<ConnectorInstance>();
        services.AddSingleton(rights);
        services.AddSingleton(configuration.GetSection("DataLink:Update").Get<ConnectorUpdateOptions>() ?? new ConnectorUpdateOptions());
        services.AddSingleton<UpdatePlanner>();
        services.AddSingleton<GatewayActivity>();
        services.AddSingleton<IIdleWindow, IdleWindow>();
        services.AddSingleton<IUpdateChannel, NoopUpdateChannel>();
        services.AddSingleton<UpdateCoordinator>();
        services.AddSingleton<CompanyDirectory>();
        services.AddSingleton<RightsCheck>();

        if (rights.Kind == RightsSourceKind.NxtPlatform)
        {
            if (string.IsNullOrWhiteSpace(rights.NxtPlatformBaseUrl))
            {
                throw new InvalidOperationException(
                    "DataLink:Rights:Source is NxtPlatform, but DataLink:Rights:NxtPlatformBaseUrl is not set.");
            }

            services.AddHttpClient(NxtPlatformRightsSource.HttpClientName);
            services.AddSingleton<IRightsSource, NxtPlatformRightsSource>();
        }
        else
        {
            services.AddSingleton<IRightsSource, UngovernedRightsSource>();
        }

        services.AddHostedService<DiscoveryLifecycleService>();
        services.AddHostedService<RightsPrefetchService>();
        services.AddHostedService<UpdatePollingService>();
        return builder;
    }

    /// <summary>Every answer carries the instance header and every failure is shaped by <see cref="ErrorResponses"/>.</summary>
    public static WebApplication UseDataLink(this WebApplication app)
    {
        app.UseMiddleware<InstanceHeaderMiddleware>();
        app.UseMiddleware<ConnectorErrorHandlingMiddleware>();
        app.UseMiddleware<ConnectorSecurityMiddleware>();
        return app;
    }

    public static IEndpointRouteBuilder MapDataLink(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/v1/status", async (ConnectorInstance instance, INxtGateway gateway, CancellationToken cancellationToken) =>
        {
            var auth = await gateway.GetAuthStatusAsync(cancellationToken);
            return new StatusResponse("ok", instance.InstanceId, ConnectorConstants.ApiVersion, ConnectorVersion.Current,
                new ProviderStatus(ConnectorConstants.ProviderId, auth.Authenticated), instance.StartedUtc);
        });

        endpoints.MapGet("/v1/companies", async (CompanyDirectory companies, IRightsSource rights, CancellationToken cancellationToken) =>
        {
            var available = await companies.GetAllAsync(cancellationToken);
            var snapshot = await rights.GetAsync(cancellationToken);
            return new CompanyListResponse(available.Select(company =>
            {
                var granted = snapshot.ForCompany(company);
                return new CompanyEntry(company.Id, company.Name, company.TenantId, granted.CanRead, granted.CanWrite, granted.CanDelete);
            }).ToList());
        });

        endpoints.MapPost("/v1/auth/login", async (INxtGateway gateway, CancellationToken cancellationToken) =>
            new AuthResponse((await Login(gateway).LoginAsync(cancellationToken)).Authenticated));

        endpoints.MapPost("/v1/auth/logout", async (INxtGateway gateway, CompanyDirectory companies, IRightsSource rights, CancellationToken cancellationToken) =>
        {
            var status = await Login(gateway).LogoutAsync(cancellationToken);
            // The next user's companies and rights are not this user's.
            companies.Invalidate();
            rights.Invalidate();
            return new AuthResponse(status.Authenticated);
        });

        endpoints.MapPost(ErrorResponses.GatewayPathPrefix, NxtGatewayEndpoint.HandleAsync);
        return endpoints;
    }

    private static IInteractiveLoginProvider Login(INxtGateway gateway) =>
        gateway as IInteractiveLoginProvider
        ?? throw new ConnectorException("not_found", "This provider has no interactive sign-in.");
}
