using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common;

/// <summary>One wording for "your role may not do this", checked against the caller's permissions.</summary>
public static class PermissionGuard
{
    /// <summary>
    /// Null when the caller holds <paramref name="permission"/>; otherwise the refusal, naming
    /// <paramref name="action"/> ("create invoices" → "You do not have permission to create invoices.").
    /// </summary>
    public static string? Deny(ICurrentUserService user, string permission, string action)
        => user.HasPermission(permission) ? null : $"You do not have permission to {action.Trim().TrimEnd('.')}.";
}
