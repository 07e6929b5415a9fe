/*
 * Soft-deletes a voucher of the active company, or holds the delete for approval when sign-off is
 * required. It checks the caller's delete permission, that the voucher exists, isn't in a closed
 * year and wouldn't undo a paid expense claim, then asks the approval rules how many levels are
 * needed. If any are, the serialized request is held and the voucher is left untouched. Otherwise,
 * unless the voucher is cancelled, its postings are reversed. Its journal entries and the voucher
 * are then flagged deleted and saved in one call, and an audit entry carrying a snapshot taken
 * before these changes is written.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using System.Linq.Expressions;
using System.Text.Json;
namespace Lornelor.Application.Features.Vouchers;
public sealed class DeleteVoucherCommandHandler : IRequestHandler<DeleteVoucherCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _auditService;
    private readonly VoucherPosting _posting;
    /// <summary>
    /// Optional and may be null; it is only passed on when a delete is held for approval.
    /// </summary>
    private readonly Verification.Notifier? _notifier;
    private readonly string _deviceId;

    public DeleteVoucherCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IAuditService auditService,
        Verification.Notifier? notifier = null)
    {
        _notifier = notifier;
        _deviceId = deviceService.DeviceId;
        _context = context;
        _currentUser = currentUser;
        _auditService = auditService;
        // Built on the same context instance that the handler later saves through.
        _posting = new VoucherPosting(context, accounting, deviceService);
    }

    public async Task<Result<string>> Handle(DeleteVoucherCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanDeleteVoucher", "delete vouchers");
        if (denied != null) return Result.Failure<string>(denied);
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null)
            return Result.Failure<string>("No active company for this account. Please sign in again.");

        var voucher = await _context.Vouchers
            .Include(v => v.Lines)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == company.Id && !v.IsDeleted, cancellationToken);

        if (voucher == null) return Result.Failure<string>("Voucher not found.");

        // A voucher in a closed year cannot be deleted.
        var closedYear = await BooksLock.CheckAsync(_context, company.Id, voucher.VoucherDate, cancellationToken);
        if (closedYear != null)
            return Result.Failure<string>($"{voucher.VoucherNumber} is in a closed year. {closedYear}");

        // removing it would take the money back off an expense claim that has been paid.
        var paidClaim = await ExpenseClaimBalance.PaidClaimMessageAsync(_context, voucher, cancellationToken);
        if (paidClaim != null) return Result.Failure<string>(paidClaim);

        // a delete that needs sign-off is held as it is, unposted.
        var levels = await VoucherApprovals.LevelsNeededAsync(_context, _currentUser, company.Id, voucher.Kind,
            ApprovalRules.AmountOf(voucher), ApprovalAction.Delete, cancellationToken);

        if (levels.Count > 0)
        {
            // Any pending approval on this voucher blocks a new hold, so a second delete request
            // is refused rather than queued behind it. The status is compared as ints.
            var pending = await _context.VoucherApprovals.AnyAsync(a => a.TargetVoucherId == voucher.Id
                && (int)a.Status == (int)ApprovalStatus.Pending, cancellationToken);

            if (pending)
                return Result.Failure<string>($"{voucher.VoucherNumber} already has a change waiting for approval.");

            // The request is stored as JSON so the delete can be acted on later. The description
            // falls back from narration to payee name, then to an empty string.
            await VoucherApprovals.HoldAsync(_context, _notifier, _currentUser, _deviceId, company.Id, voucher.Kind,
                voucher.VoucherDate, ApprovalRules.AmountOf(voucher), voucher.Narration ?? voucher.PayeeName ?? string.Empty,
                JsonSerializer.Serialize(request), ApprovalAction.Delete, voucher.Id, voucher.VoucherNumber, levels, cancellationToken);

            return Result.Success($"{voucher.VoucherNumber}: delete waiting for approval");
        }

        // The user id as text when present, otherwise the username.
        var actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Taken before reversal and flagging, so the audit entry records the voucher as it stood.
        var snapshot = SaveVoucherCommandHandler.Snapshot(voucher);

        // A cancelled voucher gets no reversal here, but its remaining entries are still flagged
        // below.
        if (!voucher.IsCancelled)
            await _posting.ReverseAsync(voucher, voucher.VoucherDate, "deleted", actor, cancellationToken);

        var lines = await _context.JournalEntries.Where(e => e.CompanyId == company.Id
            && e.ReferenceType == DocumentReferenceType.Voucher && e.ReferenceId == voucher.Id
            && !e.IsDeleted).ToListAsync(cancellationToken);

        // One timestamp is shared by every line and the voucher, so they all carry the same
        // modification time.
        var now = DateTime.UtcNow;
        foreach (var line in lines)
        {
            line.IsDeleted = true;
            line.ModifiedOn = now;
            line.ModifiedBy = actor;
        }

        voucher.IsDeleted = true;
        voucher.ModifiedOn = now;
        voucher.ModifiedBy = actor;

        // A single save commits all the flags together. The audit entry is written only after it
        // succeeds, so a failed save leaves no audit record.
        await _context.SaveChangesAsync(actor, cancellationToken);

        await _auditService.LogAsync("Accounting", "Voucher", voucher.Id, AuditAction.Delete,
            $"Deleted {VoucherPosting.KindName(voucher.Kind).ToLowerInvariant()} {voucher.VoucherNumber} dated {voucher.VoucherDate:dd MMM yyyy} for {voucher.Amount:N2}; what it posted was undone and removed from the books.",
            snapshot, null, cancellationToken);

        // Direct deletes return the bare voucher number, while held deletes return a "waiting for
        // approval" message.
        return Result.Success(voucher.VoucherNumber);
    }
}
