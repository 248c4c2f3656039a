#nullable enable
using System.Threading;
using System.Threading.Tasks;

namespace DesktopDataLink.Core.Rights;

/// <summary>
/// No rights data: every caller gets an ungoverned snapshot.
/// </summary>
public sealed class UngovernedRightsSource : IRightsSource
{
    /// <summary>
    /// Always completes at once with the shared ungoverned instance. The token is ignored because
    /// there is no work to cancel.
    /// </summary>
    public Task<RightsSnapshot> GetAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<RightsSnapshot>(UngovernedRightsSnapshot.Instance);

    /// <summary>Nothing is cached: there is nothing to invalidate.</summary>
    public void Invalidate()
    {
    }
}
