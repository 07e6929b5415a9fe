using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Decides whether a newly saved account or item has to wait for approval.
/// </summary>
public static class MasterApprovals
{
    /// <summary>
    /// Roles whose saves are approved straight away.
    /// </summary>
    public static bool Approves(UserRole? role)
        => role is UserRole.Admin or UserRole.SuperAdmin;

    /// <summary>
    /// Does this one have to wait?
    /// </summary>
    public static bool MustWait(FeatureOptions features, UserRole? role)
        => features.ApproveNewMasters && !Approves(role);
}
