/*
 * Turns update options into a plan only when updates are enabled and FeedUrl is not blank.
 * Otherwise Resolve returns null, so a feed set while updates are disabled is ignored.
 */
namespace DesktopDataLink.Core.Update;

public sealed class UpdatePlanner
{
    private readonly ConnectorUpdateOptions _updateOptions;

    public UpdatePlanner(ConnectorUpdateOptions updateOptions) => _updateOptions = updateOptions;

    public bool IsConfigured =>
        _updateOptions.Enabled && !string.IsNullOrWhiteSpace(_updateOptions.FeedUrl);

    public UpdatePlan? Resolve() =>
        IsConfigured ? new UpdatePlan(_updateOptions.FeedUrl!, _updateOptions.Channel, _updateOptions.AllowRollback) : null;
}
