namespace DesktopDataLink.Core.Update;

/// <summary>
/// Restricts when an update may apply.
/// </summary>
public interface IIdleWindow
{
    /// <summary>
    /// True when an update may be applied now; otherwise applying should wait.
    /// </summary>
    bool IsIdle { get; }
}
