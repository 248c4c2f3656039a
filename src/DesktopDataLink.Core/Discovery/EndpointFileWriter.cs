using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace DesktopDataLink.Core.Discovery;

/// <summary>
/// Writes the key file as indented JSON, creating its directory when
/// needed. On Windows, restricts the file to the current user and
/// LocalSystem so other local accounts cannot read the key.
/// </summary>
/// <remarks>Granting the current user access deliberately supersedes any inherited ACL.</remarks>
public static class EndpointFileWriter
{
    /// <summary>
    /// Web defaults write camelCase property names; indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void Write(string path, EndpointDescriptor descriptor)
    {
        string? directory = Path.GetDirectoryName(path);
        // GetDirectoryName gives null for a root path and empty for a bare file name; nothing
        // needs creating then.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(descriptor, SerializerOptions);
        File.WriteAllText(path, json);

        if (OperatingSystem.IsWindows())
        {
            RestrictToCurrentUserAndSystem(path);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictToCurrentUserAndSystem(string path)
    {
        FileInfo info = new(path);
        FileSecurity security = new();
        // Protecting the rule set without preserving inheritance drops every inherited entry, so
        // only the rules added below grant access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            // User can be null; the file is then left readable by LocalSystem alone.
            if (identity.User is { } userSid)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    userSid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
        }

        SecurityIdentifier system = new(WellKnownSidType.LocalSystemSid, null);
        security.AddAccessRule(new FileSystemAccessRule(
            system,
            FileSystemRights.FullControl,
            AccessControlType.Allow));

        // Replaces the file's access list with the one built above.
        info.SetAccessControl(security);
    }
}
