using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Common;

/// <summary>
/// Marks a block of edits issued on the caller's behalf: inside a <see cref="Run"/> block
/// the handler decides from what the submitted rows bring, not from what is stored already.
/// Also decides whether an edit needs the caller's permission.
/// </summary>
public static class EditSteps
{
    /// <summary>
    /// The flag is per async flow, so concurrent requests never see each other's block. DenyEdit
    /// ignores it and skips the check only while VoucherApprovals.IsApproving.
    /// </summary>
    static readonly AsyncLocal<bool> Running = new();

    /// <summary>Inside a block, the handler takes what the request carries - nothing more.</summary>
    public static bool IsRunning => Running.Value;

    /// <remarks>
    /// The previous value is kept: steps already run inside one (the approve sweep issues a
    /// step per parked line) stay free of the check, which is the point, and nesting restores
    /// rather than clearing.
    /// </remarks>
    public static IDisposable Run()
    {
        // Restoring the entry value means an inner block ending leaves an outer block still
        // running.
        var before = Running.Value;
        Running.Value = true;
        return new Restore(before);
    }

    /// <summary>
    /// Null while vouchers are being approved; otherwise the refusal when the user lacks
    /// the permission to edit.
    /// </summary>
    public static string? DenyEdit(ICurrentUserService user, string permission, string what)
        => VoucherApprovals.IsApproving ? null : PermissionGuard.Deny(user, permission, "edit " + what);

    sealed class Restore(bool before) : IDisposable
    {
        public void Dispose() => Running.Value = before;
    }
}
