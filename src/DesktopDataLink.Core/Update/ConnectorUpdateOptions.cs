/*
 * Update settings. PollInterval defaults to four hours, IdlePollInterval and QuietPeriod to 30
 * seconds each, and Enabled and AllowRollback to false.
 */
namespace DesktopDataLink.Core.Update;

public sealed class ConnectorUpdateOptions
{
    public bool Enabled { get; set; }

    public string? FeedUrl { get; set; }

    public string? Channel { get; set; }

    public TimeSpan PollInterval { get; set; } = TimeSpan.FromHours(4);

    public TimeSpan IdlePollInterval { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromSeconds(30);

    public bool AllowRollback { get; set; }
}
