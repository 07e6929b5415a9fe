using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Verification;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// A person whose say-so the next step needs says NO to a pending change.
///
/// <para>
/// Rejecting is not a cancel button. The voucher change was never posted, so
/// there is nothing in the books to reverse. All this does is close the
/// approval off, write a <c>Rejected</c> step on its history saying who
/// refused and what they gave as the reason, and tell the person who asked,
/// with the note, so they can fix what the checker objected to and ask again.
/// No account posting is made.
/// </para>
///
/// <para>
/// The approval has to be waiting on the person refusing it, and they must
/// give a reason — see <see cref="VoucherApprovals.WhyNot"/>.
/// </para>
/// </summary>
public record RejectVoucherCommand(Guid Id, string? Note) : IRequest<Common.Result>;

/// <summary>Which screen an approval's Edit / View button goes to. ONE mapping,
/// not one per kind of approval: every kind the approvals queue carries is one
/// of the voucher kinds, and each voucher kind has its own screen.</summary>
internal static class VoucherRouteNames
{
    /// <summary>
    /// Any kind without its own screen falls through to the approvals queue.
    /// </summary>
    public static string For(VoucherKind kind) => kind switch
    {
        VoucherKind.Receipt => "receipt-voucher",
        VoucherKind.Payment => "payment-voucher",
        VoucherKind.Journal => "journal-voucher",
        VoucherKind.Transfer => "transfer-voucher",
        VoucherKind.BankNote or VoucherKind.CashNote => "note-voucher",
        _ => "approvals"
    };
}

/// <summary>
/// Notifier is optional; without one the rejection is still recorded, but nobody is told.
/// </summary>
public sealed class RejectVoucherCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    Notifier? notifier = null)
    : IRequestHandler<RejectVoucherCommand, Result>
{
    public async Task<Result> Handle(RejectVoucherCommand request, CancellationToken ct)
    {
        // With no company in scope nothing is looked up at all.
        if (!Common.TenantScope.TryGetCompanyId(out var companyId))
            return Common.TenantScope.MissingCompany();

        var approval = await db.VoucherApprovals
            .FirstOrDefaultAsync(a => a.Id == request.Id && a.CompanyId == companyId, ct);
        if (approval is null)
            // Another company's approval answers "not found" as well.
            return Result.Failure("Not found.");

        // An approval already approved or rejected can't be refused a second time.
        if (approval.Status != ApprovalStatus.Pending)
            return Result.Failure("It has been decided already.");

        // Which level this approval sits on, and who this person is as an
        // approver.
        var options = await Lornelor.Application.Features.Company.CompanyOptions.LoadAsync(db, companyId, ct);
        // The level comes from the company's options, so the same approval can sit on a different
        // level if those options change.
        var level = VoucherApprovals.LevelOf(options, approval);
        var me    = await VoucherApprovals.MeAsync(db, currentUser, ct);
        if (me is null)
            return Result.Failure("Sign in again.");

        // Only someone the approval is waiting on may refuse it, and a reason
        // is required.
        if (VoucherApprovals.WhyNot(approval, level, me, rejecting: true)
            is { } problem)
            return Result.Failure(problem);

        // Falls back to the username when there is no user id, so the rejection is always stamped
        // with someone.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        var who    = currentUser.FullName ?? currentUser.Username!;
        // The history step stores the trimmed note, or null when it is blank, along with the
        // approver's own id.
        approval.SetHistory(
            ApprovalHistory.Add(approval.HistoryJson,
                new ApprovalStep(approval.Level, "Rejected", who, DateTime.UtcNow,
                    string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim(),
                    me.Id.ToString())));
        approval.Reject(who, request.Note, userId);

        // Tell the person who asked, with the note.
        if (notifier is not null && Guid.TryParse(approval.CreatedBy, out var asked))
            await notifier.NotifyAsync(companyId, asked,
                $"{VoucherApprovals.ActionText(approval)} rejected",
                $"{who} rejected your {VoucherApprovals.ActionText(approval).ToLowerInvariant()} of Rs {approval.Amount:N2}" +
                    (string.IsNullOrWhiteSpace(request.Note) ? "." : ": " + request.Note.Trim()),
                "approvals", approval.Id, userId: userId, ct: ct);

        // One save writes the history step and the rejected status together.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
