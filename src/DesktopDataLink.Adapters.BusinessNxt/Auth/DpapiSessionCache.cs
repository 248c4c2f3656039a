using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Adapters.BusinessNxt.Auth;

/// <summary>
/// Holds one TokenSet as JSON encrypted with DPAPI for the current user; on other platforms Load
/// always returns null and Save does nothing.
/// </summary>
internal sealed class DpapiSessionCache
{
    // Entropy is not a secret, but mixing it in means another local application's DPAPI blob cannot be
    // fed straight to this cache and vice versa. Changing either value silently invalidates every
    // user's cached session on next use.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dortania.DataLink.Session.v1");
    // Preserved across the rename above: the cache file is encrypted with DPAPI, so accepting the
    // previous value lets an existing session survive the upgrade instead of forcing a fresh sign-in.
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("Dortania.ExcelConnector.Session.v1");

    private readonly string _filePath;
    private readonly ILogger _logger;

    public DpapiSessionCache(string filePath, ILogger<DpapiSessionCache> logger)
    {
        _filePath = filePath;
        _logger = logger;
    }

    public TokenSet? Load()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(_filePath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(_filePath);
            byte[] plain;
            try
            {
                // If the legacy attempt also fails, the exception reaches the outer handler, which
                // deletes the file.
                plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Pre-rename entropy: decrypt once, then re-save under the new value so subsequent
                // starts use the primary path and the file stops being readable as legacy-only.
                plain = ProtectedData.Unprotect(encrypted, LegacyEntropy, DataProtectionScope.CurrentUser);
                var upgraded = JsonSerializer.Deserialize<TokenSet>(plain);
                // Save logs its own failures, so the tokens are still returned when re-encryption
                // fails.
                if (upgraded is not null) Save(upgraded);
                return upgraded;
            }
            // A JSON literal null yields null here without deleting the file.
            return JsonSerializer.Deserialize<TokenSet>(plain);
        }
        catch (Exception ex)
        {
            // Any read, decrypt or JSON failure lands here; deleting the file stops every later
            // start from failing the same way.
            _logger.LogWarning(ex, "Discarding an unreadable Business NXT session cache; a fresh sign-in is required.");
            TryDelete();
            return null;
        }
    }

    public void Save(TokenSet tokens)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            // A bare file name gives no directory, so the file goes in the current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var json = JsonSerializer.SerializeToUtf8Bytes(tokens);
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, encrypted);
            // A throw here is caught by Save's handler after the file is already written, so the
            // encrypted cache stays usable.
            RestrictToCurrentUserAndSystem(_filePath);
        }
        catch (Exception ex)
        {
            // Persisting is best-effort: a session held only in memory is still useful for the process lifetime.
            _logger.LogWarning(ex, "Failed to persist the Business NXT session cache; the session stays in memory only.");
        }
    }

    public void Clear() => TryDelete();

    private void TryDelete()
    {
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete the Business NXT session cache at {Path}.", _filePath);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictToCurrentUserAndSystem(string path)
    {
        // The file is already DPAPI-encrypted to the current user; this only removes inherited access
        // paths so a roaming/CI account composition cannot read it through the machine profile.
        var info = new FileInfo(path);
        var acl = new FileSecurity();
        // Inherited rules are dropped and not copied, so the two explicit rules below become the
        // only access to the file.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User;
        if (user is not null)
            acl.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
        // Some file systems/volumes refuse ACL changes (non-NTFS). The fallback is effectively the
        // pre-existing posture, so this stays best-effort rather than failing the cache outright.
        info.SetAccessControl(acl);
    }
}
