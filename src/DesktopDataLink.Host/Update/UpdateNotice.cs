namespace DesktopDataLink.Host;

/// One-shot markers for the first launch after an install or an applied update; the tray consumes each once to show a
/// confirmation balloon.
internal static class UpdateNotice
{
    private static readonly object Gate = new();

    // The version the just-applied build moved to, reported once by the new build
    private static string? _appliedVersion;
    private static bool _installed;

    public static void MarkInstalled()
    {
        lock (Gate)
            _installed = true;
    }

    /// <summary>
    /// Reading and clearing under one lock makes the notice one-shot: two callers racing here
    /// cannot both get true.
    /// </summary>
    public static bool TryConsumeInstalled()
    {
        lock (Gate)
        {
            var installed = _installed;
            _installed = false;
            return installed;
        }
    }

    /// Next-launch notice path (boot-check apply): the new build reports which version it moved to once.
    public static void MarkApplied(string version)
    {
        lock (Gate)
            _appliedVersion = version;
    }

    public static bool TryConsumeAppliedVersion(out string version)
    {
        lock (Gate)
        {
            if (_appliedVersion is null)
            {
                // The empty string is only a placeholder for the out parameter; callers must go by
                // the false result.
                version = string.Empty;
                return false;
            }

            version = _appliedVersion;
            // Cleared on the first successful read, so the applied version is reported once per
            // process.
            _appliedVersion = null;
            return true;
        }
    }
}
