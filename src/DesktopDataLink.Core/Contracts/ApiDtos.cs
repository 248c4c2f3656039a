namespace DesktopDataLink.Core.Contracts;

/// <summary>
/// GET /v1/companies.
/// </summary>
public sealed record CompanyListResponse(IReadOnlyList<CompanyEntry> Available);

/// <remarks>Positional record; the compiler synthesises the constructor, properties, and value equality.</remarks>
public sealed record CompanyEntry(
    string Id,
    string Name,
    string? TenantId,
    bool CanRead,
    bool CanWrite,
    bool CanDelete);

/// <summary>
/// GET /v1/status.
/// </summary>
public sealed record StatusResponse(
    string Status,
    string InstanceId,
    string Protocol,
    string Version,
    ProviderStatus Provider,
    DateTimeOffset StartedUtc);

/// <remarks>Positional record; the compiler synthesises the constructor, properties, and value equality.</remarks>
public sealed record ProviderStatus(
    string Id,
    bool Authenticated);

/// <remarks>Positional record; the compiler synthesises the constructor, properties, and value equality.</remarks>
public sealed record AuthResponse(bool Authenticated);
