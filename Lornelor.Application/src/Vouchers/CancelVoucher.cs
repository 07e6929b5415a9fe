using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Verification;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Cancel Voucher. This is a REVERSAL, never a delete — the voucher's postings
/// are reversed and the voucher is flagged, so its number is never handed out
/// again.
///
/// <para>
/// Every kind reverses through <see cref="VoucherPosting.ReverseAsync"/>, and
/// the books-lock check is the same for all. Where the company requires
/// approvals for a cancel, the request is held until a checker decides instead
/// of being carried out.
/// </para>
/// </summary>
public record CancelVoucherCommand(Guid VoucherId, string? Reason = null, DateTime? ReversalDate = null)
    : IRequest<Result<string>>, IAffectsDashboardStats;

/// <summary>
/// Cancels a posted voucher now, or holds the cancel for a checker when the company's approval
/// rules ask for it.
/// </summary>
public sealed class CancelVoucherCommandHandler(
    IApplicationDbContext context, IAccountingService accounting,
    ICurrentUserService currentUser, IDeviceService deviceService, IDateTimeProvider dateTime,
    IAuditService auditService, Notifier? notifier = null)
    : IRequestHandler<CancelVoucherCommand, Result<string>>
{
    private readonly string _deviceId = deviceService.DeviceId;
    /// <summary>
    /// Reversals go through the same context this handler saves, so they are committed by the save
    /// below.
    /// </summary>
    private readonly VoucherPosting _posting = new(context, accounting, deviceService);

    public async Task<Result<string>> Handle(CancelVoucherCommand request, CancellationToken cancellationToken)
    {
        // Cancelling a voucher reverses its postings — destructive accounting
        // a User with only "View Reports" must not be able to do.
        if (PermissionGuard.Deny(currentUser, "CanDeleteJournalEntry", "cancel vouchers") is { } deny)
            return Result.Failure<string>(deny);

        if (await CompanyContext.GetActiveCompanyAsync(context, cancellationToken)
            is not { } company)
            return Result.Failure<string>(
                "No active company for this account. Please sign in again.");

        // Lines are loaded because the reversal needs them; deleted vouchers are treated as not
        // found.
        var voucher = await context.Vouchers
            .Include(v => v.Lines)
            .FirstOrDefaultAsync(v =>
                v.Id == request.VoucherId && v.CompanyId == company.Id && !v.IsDeleted,
                cancellationToken);
        if (voucher is null)
            return Result.Failure<string>("Voucher not found.");
        // Refused here so a voucher's postings are never reversed twice.
        if (voucher.IsCancelled)
            return Result.Failure<string>(voucher.VoucherNumber + " is already cancelled.");

        // A voucher in a locked year is left as it was.
        if (await BooksLock.CheckAsync(context, company.Id, voucher.VoucherDate,
                cancellationToken) is { } closed)
            return Result.Failure<string>(voucher.VoucherNumber + " is in a closed year. " + closed);

        // A claim someone has already been paid against must not be reversed.
        // Null when nothing has been paid against it.
        if (await ExpenseClaimBalance.PaidClaimMessageAsync(context, voucher, cancellationToken) is { } heldBy)
            return Result.Failure<string>(heldBy);

        // The date the reversal will be filed on — see ReversalDates.
        var dated = await ReversalDates.ResolveAsync(
            context, currentUser, dateTime, company.Id, voucher.VoucherDate, request.ReversalDate,
            $"{VoucherPosting.KindName(voucher.Kind).ToLowerInvariant()} {voucher.VoucherNumber}", cancellationToken);
        // Checked before the approval step, so a held cancel always carries a date that was valid
        // when it was asked for.
        if (dated.IsFailure)
            return Result.Failure<string>(dated.Error);

        // How many approvals it needs to be cancelled.
        var levels = await VoucherApprovals.LevelsNeededAsync(context, currentUser,
            company.Id, voucher.Kind, ApprovalRules.AmountOf(voucher),
            ApprovalAction.Cancel, cancellationToken);
        // Zero levels means no approval is needed and the cancel is carried out at once. When
        // held, the whole request, reason and chosen reversal date included, is stored as JSON
        // with the approval.
        if (levels.Count > 0)
        {
            // One change, one approval. A second Cancel request for a voucher
            // that already has one pending is refused, not queued beside it.
            if (await context.VoucherApprovals.AnyAsync(a =>
                    a.TargetVoucherId == voucher.Id && a.Status == ApprovalStatus.Pending,
                cancellationToken))
                return Result.Failure<string>(voucher.VoucherNumber
                    + " already has a change waiting for approval.");
            // Held, not done: the voucher stays posted until a checker agrees.
            await VoucherApprovals.HoldAsync(context, notifier, currentUser, _deviceId,
                company.Id, voucher.Kind,
                voucher.VoucherDate, ApprovalRules.AmountOf(voucher),
                voucher.Narration ?? voucher.PayeeName ?? string.Empty,
                JsonSerializer.Serialize(request),
                ApprovalAction.Cancel, voucher.Id, voucher.VoucherNumber, levels, cancellationToken);

            // On hold the result carries this text; a completed cancel returns just the voucher
            // number.
            return Result.Success<string>(
                $"{voucher.VoucherNumber}: cancel waiting for approval");
        }

        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Taken before anything changes, so the audit entry can show the voucher as it was.
        var before  = SaveVoucherCommandHandler.Snapshot(voucher);
        // A reason of "  duplicate " becomes "cancelled: duplicate"; a blank reason gives
        // "cancelled".
        var reason  = string.IsNullOrWhiteSpace(request.Reason) ? "cancelled" : "cancelled: " + request.Reason.Trim();

        // The reversal is filed on the resolved date, while CancelledOn records the local time
        // now; the two can differ.
        await _posting.ReverseAsync(voucher, dated.Value, reason, userId, cancellationToken);
        voucher.Cancel(dateTime.LocalNow, request.Reason, userId);
        await context.SaveChangesAsync(userId, cancellationToken);

        // Logged only after the save succeeds, and as a Delete action even though the voucher is
        // kept.
        await auditService.LogAsync("Accounting", "Voucher", voucher.Id,
            AuditAction.Delete,
            $"Cancelled {VoucherPosting.KindName(voucher.Kind).ToLowerInvariant()} {voucher.VoucherNumber}; its postings were reversed on {dated.Value:dd MMM yyyy}." +
                (voucher.CancelReason is null ? string.Empty : " Reason: " + voucher.CancelReason),
            before, new { voucher.VoucherNumber, voucher.IsCancelled, voucher.CancelledOn, voucher.CancelReason },
            cancellationToken);
        return Result.Success<string>(voucher.VoucherNumber);
    }
}

/// <summary>
/// Request to delete a voucher by its id; answers with the voucher's number.
/// </summary>
public record DeleteVoucherCommand(Guid VoucherId) : IRequest<Result<string>>, IAffectsDashboardStats;
