#nullable enable
using DesktopDataLink.Abstractions;

namespace DesktopDataLink.Core.Rights;

/// <summary>
/// What a caller is allowed to do.
/// </summary>
public sealed record AccessRights(bool CanRead, bool CanWrite, bool CanDelete)
{
    /// <summary>
    /// Granted everywhere by the ungoverned snapshot.
    /// </summary>
    public static readonly AccessRights All = new(true, true, true);

    public static readonly AccessRights ReadOnly = new(true, false, false);

    public static readonly AccessRights None = new(false, false, false);
}

/// <summary>A point-in-time view of the caller's access, company-grained.</summary>
public abstract class RightsSnapshot
{
    /// <summary>
    /// False means no rights data applies and every check passes.
    /// </summary>
    public abstract bool Governed { get; }

    public abstract AccessRights ForCompany(CompanyRef company);

    public abstract AccessRights ForTenant(string tenantId);

    /// <summary>
    /// Present when enforcement could not be done normally.
    /// </summary>
    public virtual string? Reason => null;
}

/// <summary>No engagement data available: nothing is filtered or denied.</summary>
public sealed class UngovernedRightsSnapshot : RightsSnapshot
{
    /// <summary>
    /// The snapshot holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly UngovernedRightsSnapshot Instance = new();

    public override bool Governed => false;

    public override AccessRights ForCompany(CompanyRef company) => AccessRights.All;

    public override AccessRights ForTenant(string tenantId) => AccessRights.All;
}
