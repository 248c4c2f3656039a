namespace DesktopDataLink.Core;

/// <summary>The per-user folders of the connector under %LOCALAPPDATA%.</summary>
public static class ConnectorPaths
{
    public static string DefaultDataDirectory() =>
        Path.Combine(VendorDirectory(), ConnectorConstants.ProductFolder);

    public static string DefaultLogDirectory() => Path.Combine(DefaultDataDirectory(), "logs");

    /// <summary>Moves the pre-rename product folder to the current name when only the old one exists.</summary>
    public static void MigrateLegacyDataDirectory()
    {
        var legacy = Path.Combine(VendorDirectory(), ConnectorConstants.LegacyProductFolder);
        var current = DefaultDataDirectory();
        if (Directory.Exists(legacy) && !Directory.Exists(current))
        {
            Directory.Move(legacy, current);
        }
    }

    private static string VendorDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ConnectorConstants.VendorFolder);
}
