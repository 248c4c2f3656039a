/*
 * Identifies an update found by a channel only by its target version.
 */
namespace DesktopDataLink.Core.Update;

public sealed record ConnectorUpdate(string TargetVersion);
