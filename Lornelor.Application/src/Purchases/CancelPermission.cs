/*
 * Decides whether the current user may cancel a document, returning null to allow it or a refusal
 * message naming the document.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Purchases;

/// <summary>The cancel-permission check shared by the cancel commands.</summary>
internal static class CancelPermission
{
    /// <summary>
    /// The check is skipped while EditSteps.IsRunning or VoucherApprovals.IsApproving holds;
    /// otherwise either named permission is enough.
    /// </summary>
    public static string? Deny(ICurrentUserService user, string what) =>
        EditSteps.IsRunning || VoucherApprovals.IsApproving || user.HasPermission("CanCancelInvoice")
            || user.HasPermission("CanManageCompany")
                ? null : $"You do not have permission to cancel {what}.";
}
