/*
 * Resolved feed URL, optional channel and rollback permission for updates.
 */
namespace DesktopDataLink.Core.Update;

public sealed record UpdatePlan(string FeedUrl, string? Channel, bool AllowRollback);
