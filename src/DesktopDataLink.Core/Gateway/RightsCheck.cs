using System.Globalization;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Core.Rights;

namespace DesktopDataLink.Core.Gateway;

/// <summary>
/// The gateway's rights gate: checks a request's <see cref="RightsDemand"/> against the
/// rights Business NXT granted the authenticated user.
/// </summary>
/// <remarks>
/// Every target needs <c>Read</c>; a demanded <c>Write</c> checks the granted write level and a
/// demanded <c>Delete</c> the granted delete level. Not governed → no checks (the user's
/// Business NXT rights apply). A refusal carries the snapshot's reason so the message explains itself.
/// </remarks>
public sealed class RightsCheck(IRightsSource rights, CompanyDirectory companies)
{
    public async Task EnsureAllowedAsync(RightsDemand demand, CancellationToken cancellationToken = default)
    {
        // With no targets, the snapshot is never fetched.
        if (demand.Companies.Count == 0 && demand.Tenants.Count == 0)
        {
            return;
        }

        var snapshot = await rights.GetAsync(cancellationToken).ConfigureAwait(false);

        if (!snapshot.Governed)
        {
            return;
        }

        foreach (var (companyNo, access) in demand.Companies)
        {
            // Invariant culture keeps the id independent of the current locale.
            var id = companyNo.ToString(CultureInfo.InvariantCulture);
            // An unknown company is refused as unavailable and is never passed to ForCompany.
            var company = await companies.FindAsync(id, cancellationToken).ConfigureAwait(false)
                          ?? throw Refuse(id, $"Company {id} is not available to the signed-in user.", snapshot);

            Ensure(access, snapshot.ForCompany(company), $"company '{company.Name}' ({company.Id})", company.Id, snapshot);
        }

        foreach (var (customerNo, access) in demand.Tenants)
        {
            var id = customerNo.ToString(CultureInfo.InvariantCulture);
            // Tenant refusals carry no company id, because the target is a customer number.
            Ensure(access, snapshot.ForTenant(id), $"tenant {id}", null, snapshot);
        }
    }

    private static void Ensure(
        AccessKind access,
        AccessRights granted,
        string target,
        string? companyId,
        RightsSnapshot snapshot)
    {
        // Read is checked first for every target. A user with no access at all is told so, rather
        // than being told about a missing Write or Delete permission.
        if (!granted.CanRead)
        {
            throw Refuse(companyId, $"You have no Data Link Access to {target}.", snapshot);
        }

        if (access.HasFlag(AccessKind.Write) && !granted.CanWrite)
        {
            throw Refuse(companyId, $"You have no Data Link Write permission for {target}.", snapshot);
        }

        if (access.HasFlag(AccessKind.Delete) && !granted.CanDelete)
        {
            throw Refuse(companyId, $"You have no Data Link Delete permission for {target}.", snapshot);
        }
    }

    private static ConnectorException Refuse(string? companyId, string message, RightsSnapshot snapshot)
    {
        var reason = snapshot.Reason;

        if (reason is not null)
        {
            message += " " + reason;
        }

        // Marked not retryable, since repeating the request against the same snapshot cannot
        // succeed.
        return new ConnectorException("forbidden", message, retryable: false) { Company = companyId };
    }
}

/// <summary>What a GraphQL document does, per company and overall.</summary>
public sealed class RightsDemand
{
    private readonly Dictionary<int, AccessKind> _companies = new();

    // Keyed by customer (tenant) number, which useCustomer(no:) targets, not by company number.
    private readonly Dictionary<int, AccessKind> _tenants = new();

    public IReadOnlyDictionary<int, AccessKind> Companies => _companies;

    public IReadOnlyDictionary<int, AccessKind> Tenants => _tenants;

    /// <summary>True once any operation in the document is a mutation.</summary>
    public bool IsMutation { get; internal set; }

    /// <summary>
    /// OR-merges the flags, so several uses of one company only ever widen its demand. For example,
    /// Write then Delete gives Write | Delete.
    /// </summary>
    internal void AddCompany(int companyNo, AccessKind access)
        => _companies[companyNo] = _companies.GetValueOrDefault(companyNo) | access;

    internal void AddTenant(int customerNo, AccessKind access)
        => _tenants[customerNo] = _tenants.GetValueOrDefault(customerNo) | access;
}
