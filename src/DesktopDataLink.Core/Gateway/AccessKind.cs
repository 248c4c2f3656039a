namespace DesktopDataLink.Core.Gateway;

/// <summary>
/// The kind of data access an operation requires.
/// </summary>
/// <remarks>Deletion is its own kind because NXT can grant it independently of write.</remarks>
[Flags]
public enum AccessKind
{
    /// <summary>
    /// Values are distinct bits so kinds combine, e.g. Read | Delete = 5.
    /// </summary>
    None = 0,
    Read = 1,
    Write = 2,
    Delete = 4
}
