namespace DesktopDataLink.Abstractions;

/// <summary>
/// The business system behind the local API: the signed-in user's status and companies, and the
/// verbatim forwarding of a GraphQL request.
/// </summary>
public interface INxtGateway
{
    Task<AuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CompanyRef>> GetCompaniesAsync(CancellationToken cancellationToken = default);

    Task<NxtResponse> ForwardAsync(ReadOnlyMemory<byte> requestBody, CancellationToken cancellationToken = default);
}

/// <summary>A gateway whose user signs in interactively (in the browser).</summary>
public interface IInteractiveLoginProvider
{
    event EventHandler? SignedIn;

    Task<AuthStatus> LoginAsync(CancellationToken cancellationToken = default);

    Task<AuthStatus> LogoutAsync(CancellationToken cancellationToken = default);
}

public sealed record AuthStatus(bool Authenticated);

/// <summary>A company the signed-in user can reach, and the customer (tenant) it belongs to.</summary>
public sealed record CompanyRef(string VismaNetCompanyId, string Name, string? VismaNetCustomerId)
{
    public string Id => VismaNetCompanyId;

    public string? TenantId => VismaNetCustomerId;
}

/// <summary>The business system's answer, relayed unchanged.</summary>
public sealed record NxtResponse(int StatusCode, string? ContentType, byte[] Body);
