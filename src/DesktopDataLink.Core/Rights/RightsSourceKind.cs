namespace DesktopDataLink.Core.Rights;

/// <summary>
/// Which profile produced a token.
/// </summary>
public enum RightsSourceKind
{
    None = 0,

    NxtPlatform
}
