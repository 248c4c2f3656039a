#nullable enable
using System.Collections.Generic;
using DesktopDataLink.Abstractions;

namespace DesktopDataLink.Core.Rights;

/// <summary>
/// Rights per client tenant: the tenant, not the company, is the unit of
/// decision. An empty map is meaningful ("no engagement"), and
/// <see cref="Reason"/> stays null: nothing degraded.
/// </summary>
public sealed class TenantRightsSnapshot : RightsSnapshot
{
    /// <summary>
    /// The dictionary reference is stored as given. Changes the caller makes to it later show
    /// through this snapshot.
    /// </summary>
    public TenantRightsSnapshot(IReadOnlyDictionary<string, AccessRights> tenants)
    {
        Tenants = tenants;
    }

    public IReadOnlyDictionary<string, AccessRights> Tenants { get; }

    public override bool Governed => true;

    /// <summary>
    /// A company without a tenant belongs to no engagement and is denied.
    /// </summary>
    public override AccessRights ForCompany(CompanyRef company)
    {
        return company.TenantId is { } tenant
            ? ForTenant(tenant)
            : AccessRights.None;
    }

    /// <summary>
    /// One engagement's rights. Absence from the map means no access.
    /// </summary>
    public override AccessRights ForTenant(string tenantId)
    {
        // Key matching follows the dictionary's own comparer, so whether tenant ids are
        // case-sensitive depends on how the map was built.
        return Tenants.TryGetValue(tenantId, out var rights) ? rights : AccessRights.None;
    }
}
