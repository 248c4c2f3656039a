using System.Reflection;

namespace DesktopDataLink.Core;

public static class ConnectorVersion
{
    /// <summary>The informational version the build stamped.</summary>
    public static string Current { get; } =
        typeof(ConnectorVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";
}
