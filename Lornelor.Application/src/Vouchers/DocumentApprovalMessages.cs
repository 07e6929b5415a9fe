namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// What the save came back with when it went into approvals instead of the books
/// (see <see cref="DocumentApprovalBehavior{TRequest,TResponse}"/>).
/// </summary>
public static class DocumentApprovalMessages
{
    /// <summary>
    /// IsHeld matches on this exact text, so changing it stops held results being recognised.
    /// </summary>
    public const string Prefix = "Sent for approval:";

    /// <summary>
    /// With three levels, this adds "(level 1 of 3)". A single level adds nothing.
    /// </summary>
    public static string Held(string what, string? who, int levels) =>
        $"{Prefix} {what} waits for {who}{(levels > 1 ? $" (level 1 of {levels})" : "")}. Nothing is saved until it's approved; it's in Vouchers › Approvals.";

    public static bool IsHeld(string? message) =>
        message?.StartsWith(Prefix, StringComparison.Ordinal) == true;
}
