namespace DesktopDataLink.Core.Rights;

/// <summary>
/// Supplies the signed-in user's Data Link rights.
/// </summary>
public interface IRightsSource
{
    /// <summary>The rights that apply now.</summary>
    Task<RightsSnapshot> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Discard any cached state so the next <see cref="GetAsync"/> re-resolves from scratch.</summary>
    void Invalidate();
}

/// <summary>
/// Obtains a bearer token for the business system. The platform-agnostic contract the
/// core depends on.
/// </summary>
public interface IUserTokenProvider
{
    /// <summary>
    /// Obtain a token for the configured account.
    /// </summary>
    Task<UserToken> GetTokenAsync(CancellationToken cancellationToken = default);
}
