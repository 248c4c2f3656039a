using DesktopDataLink.Adapters.BusinessNxt;
using DesktopDataLink.Adapters.BusinessNxt.Auth;
using DesktopDataLink.Core;
using DesktopDataLink.Core.Observability;
using DesktopDataLink.Core.Rights;
using DesktopDataLink.Core.Update;
using DesktopDataLink.Host;
using DesktopDataLink.Host.Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;

public class Program
{
    private static void Main(string[] args)
    {
        // Velopack must run before anything else: it services the helper invocations Velopack
        // itself issues (first run, install / update / uninstall hooks, ...) and may exit the
        // process right here. Hooks are kept minimal and just delegate to the auto-start
        // maintenance and the update notice (AutoStartRegistrar / UpdateNotice).
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)        // Checking and applying updates belongs to UpdateCoordinator
            .OnAfterInstallFastCallback(_ => AutoStartRegistrar.Enable(ProcessCommand()))
            .OnAfterUpdateFastCallback(_ => AutoStartRegistrar.Enable(ProcessCommand()))
            .OnBeforeUninstallFastCallback(_ => AutoStartRegistrar.Disable())
            .OnRestarted(version => UpdateNotice.MarkApplied(version?.ToString() ?? string.Empty))
            .OnFirstRun(_ => UpdateNotice.MarkInstalled())
            .Run();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.AddDataLink();
        builder.AddConnectorObservability();
        var environmentTag = ConnectorOptions.FormatEnvironmentTag(builder.Configuration["DataLink:EnvironmentLabel"]);

        // The page shown at the end of a browser sign-in is localized and carries the environment
        // tag, so otherwise-identical connectors show distinguishable pages. This is a static
        // adapter seam, so it is configured once here (before any sign-in can run) from the UI
        // language stored for the user.
        LoopbackCompletionPageTextProvider.Configure(() =>
            UiText.For(UiSettingsStore.Default.LoadLanguage())
                .WithEnvironment(environmentTag)
                .ToLoopbackCompletionPageText());
        builder.Services.AddBusinessNxtGateway(builder.Configuration);
        builder.Services.AddSingleton<IUserTokenProvider, VismaSessionUserTokenProvider>();

        builder.Services.AddVelopackDistribution();

#if WINDOWS
        if (OperatingSystem.IsWindows() && builder.Configuration.GetValue("DataLink:Tray:Enabled", true))
        {
            builder.Services.AddHostedService<TrayIconService>();
        }
#endif

        var app = builder.Build();
        app.UseDataLink();
        app.MapDataLink();

        // Some launch paths (task, tray or installer) show no console, so this startup line is
        // what makes the running version and instance identity a checkable fact.
        var instance = app.Services.GetRequiredService<ConnectorInstance>();
        app.Logger.LogInformation(
            "Dortania Data Link {Version}{EnvironmentTag} (app id {AppId}) starting (instance {InstanceId}).",
            ConnectorVersion.Current,
            environmentTag is null ? string.Empty : " " + environmentTag,
            ConnectorConstants.UpdateAppId,
            instance.InstanceId);

        app.Run();
    }

    /// <summary>Current executable for auto-start, registered from the install and update hooks.</summary>
    internal static string ProcessCommand() => Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
}
