namespace DesktopDataLink.Core.Rights;

/// <summary>
/// Where the Data Link rights come from.
/// </summary>
public enum RightsSourceKind
{
    /// <summary>
    /// Zero is the default value, so an unset source reads as None.
    /// </summary>
    None = 0,

    NxtPlatform
}
