using System.Threading;
using System.Threading.Tasks;
using DesktopDataLink.Adapters.BusinessNxt.Auth;
using DesktopDataLink.Core.Rights;

namespace DesktopDataLink.Host;

/// <summary>
/// Exposes the connector's existing Visma.Connect session as a <see cref="UserToken"/>. No second
/// sign-in anywhere; we forward the user's delegated access token and the subject the connector has
/// already resolved.
/// </summary>
internal sealed class VismaSessionUserTokenProvider : IUserTokenProvider
{
    private readonly VismaConnectClient _session;
    public VismaSessionUserTokenProvider(VismaConnectClient session) => _session = session;

    /// <summary>
    /// No token is kept here; every call goes back to the session, so callers always get whatever
    /// that session currently holds.
    /// </summary>
    public async Task<UserToken> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        var (accessToken, subject) = await _session.GetAccessTokenWithSubjectAsync(cancellationToken);
        return new UserToken(accessToken, subject);
    }
}
