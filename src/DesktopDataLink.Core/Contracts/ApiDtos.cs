/*
 * Immutable response records for the status, companies and authentication routes, with provider
 * state nested inside the status response.
 */
namespace DesktopDataLink.Core.Contracts;

/// <summary>
/// GET /v1/companies.
/// </summary>
public sealed record CompanyListResponse(IReadOnlyList<CompanyEntry> Available);

/// <summary>
/// Read, write and delete rights are separate flags, so a company can allow deletion without
/// allowing writes; TenantId may be null.
/// </summary>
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

public sealed record ProviderStatus(
    string Id,
    bool Authenticated);

public sealed record AuthResponse(bool Authenticated);
