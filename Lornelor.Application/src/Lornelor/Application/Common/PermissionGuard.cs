using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common;

/// <summary>One wording for "your role may not do this", checked against the caller's permissions.</summary>
public static class PermissionGuard
{
    /// <summary>
    /// Null when the caller holds <paramref name="permission"/>; otherwise the refusal, naming
    /// <paramref name="action"/> ("create invoices" → "You do not have permission to create invoices.").
    /// While an approval applies a held request, the approver's level decides, not this check
    /// (as <see cref="EditSteps.DenyEdit"/>).
    /// </summary>
    public static string? Deny(ICurrentUserService user, string permission, string action)
        => Features.Vouchers.VoucherApprovals.IsApproving || user.HasPermission(permission) ? null : $"You do not have permission to {action.Trim().TrimEnd('.')}.";
}
