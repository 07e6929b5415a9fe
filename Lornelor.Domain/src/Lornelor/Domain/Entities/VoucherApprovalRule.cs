using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Which changes need sign-off, kept in the company's options: a rule for a kind of voucher
/// (<see cref="Document"/> null) or for a document. <see cref="On"/> switches it; with
/// <see cref="Changes"/> it also holds changes, cancellations and deletions, not only new
/// entries. <see cref="Levels"/> are signed off one after another.
/// </summary>
public sealed record VoucherApprovalRule(
    VoucherKind Kind,
    bool On,
    bool Changes,
    List<ApprovalLevel> Levels,
    string? Document);
