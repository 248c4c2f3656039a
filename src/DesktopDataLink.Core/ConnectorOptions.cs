namespace DesktopDataLink.Core;

/// <summary>The local API's settings, bound from the <c>DataLink</c> section.</summary>
public sealed class ConnectorOptions
{
    /// <summary>Loopback port; 0 takes any free one, which the discovery file tells clients.</summary>
    public int Port { get; set; }

    public string[] AllowedHosts { get; set; } = ["127.0.0.1", "localhost"];

    public bool WriteEndpointFile { get; set; } = true;

    /// <summary>Where endpoint.json is written; the default data directory when unset.</summary>
    public string? DiscoveryDirectory { get; set; }

    public string? DocumentationUrl { get; set; }

    public string? EnvironmentLabel { get; set; }

    public string? EnvironmentTag => FormatEnvironmentTag(EnvironmentLabel);

    /// <summary>"test" becomes "(TEST)"; a blank label gives no tag.</summary>
    public static string? FormatEnvironmentTag(string? label) =>
        string.IsNullOrWhiteSpace(label) ? null : $"({label.Trim().ToUpperInvariant()})";
}
