/*
 * Outcome of a check or stage. Only the available and ready-to-apply results carry a target
 * version.
 */
namespace DesktopDataLink.Core.Update;

public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string? TargetVersion = null)
{
    public static readonly UpdateCheckResult Disabled = new(UpdateCheckOutcome.Disabled);

    public static readonly UpdateCheckResult UpToDate = new(UpdateCheckOutcome.UpToDate);
}
