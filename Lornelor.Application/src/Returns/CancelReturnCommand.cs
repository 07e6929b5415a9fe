/*
 * Cancels a posted sales or purchase return by reversing its journal voucher and stock movement
 * through DocumentReversal, then undoing the party balance change and the linked invoice's
 * paid-amount change. The command describes itself to the approval pipeline with a ticket whose
 * Lookup reads the return's real total and number. The handler checks permission, the active
 * company, the current status and the closed-year lock before anything is posted. The reversal
 * runs first, so a failed reversal leaves balances and invoices untouched. The handler's own edits
 * are then persisted by one SaveChangesAsync after Cancel, followed by an audit entry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

/// <summary>
/// Cancels a credit- or debit-note with a reversing journal — the old document stays on
/// file, the books net it out, and stock moves back.
/// </summary>
public record CancelReturnCommand(ReturnKind Kind, Guid ReturnId, string? Reason = null) : IRequest<Result<string>>, IAffectsDashboardStats, IPostsToBooks, Features.Vouchers.INeedsApproval
{
    /// <summary>
    /// The document label is chosen from Kind and the amount is passed as 0m, so the figures come
    /// from Lookup instead. When no return row matches, Lookup yields facts with all nulls rather
    /// than null. A null Reason becomes an empty string.
    /// </summary>
    Features.Vouchers.ApprovalTicket Features.Vouchers.INeedsApproval.Approval => new(
        Kind == ReturnKind.SalesReturn ? "credit-note" : "debit-note",
        ApprovalAction.Cancel,
        0m,
        Reason ?? "",
        null,
        ReturnId)
    {
        Lookup = async (db, ct) => Kind == ReturnKind.SalesReturn
            ? await db.CustomerReturns.Where(r => r.Id == ReturnId)
                .Select(r => new Features.Vouchers.ApprovalFacts(r.TotalAmount, r.DocumentNumber, null)).FirstOrDefaultAsync(ct)
              ?? new Features.Vouchers.ApprovalFacts(null, null, null)
            : await db.SupplierReturns.Where(r => r.Id == ReturnId)
                .Select(r => new Features.Vouchers.ApprovalFacts(r.TotalAmount, r.DocumentNumber, null)).FirstOrDefaultAsync(ct)
              ?? new Features.Vouchers.ApprovalFacts(null, null, null)
    };

    // The voucher's day for the period lock.
    public DateTime? PostingDate => null;
}

public sealed class CancelReturnCommandHandler : IRequestHandler<CancelReturnCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CancelReturnCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        IInventoryService inventory,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime,
        IAuditService audit)
    {
        _context = context;
        _accounting = accounting;
        _inventory = inventory;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _audit = audit;
    }

    /// <summary>
    /// Every guard returns a failure Result instead of throwing. Any Kind other than SalesReturn
    /// falls through to the purchase-return block at the end.
    /// </summary>
    public async Task<Result<string>> Handle(CancelReturnCommand request, CancellationToken ct)
    {
        // Holding either permission is enough.
        if (!_currentUser.HasPermission("CanCancelInvoice") && !_currentUser.HasPermission("CanManageCompany"))
            return Result.Failure<string>("You do not have permission to cancel returns.");

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return TenantScope.MissingCompany<string>();

        // If UserId is null, the username becomes the actor recorded on every edit and posting.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The reversal is dated today. The closed-year checks below use the return's own
        // ReturnDate instead.
        var today = _dateTime.LocalNow.Date;

        if (request.Kind == ReturnKind.SalesReturn)
        {
            // The lookup is scoped to the active company and skips soft-deleted rows, so an id
            // from another company reads as not found.
            var ret = await _context.CustomerReturns
                .FirstOrDefaultAsync(r => r.Id == request.ReturnId && r.CompanyId == company.Id && !r.IsDeleted, ct);
            if (ret is null) return Result.Failure<string>("Sales return not found.");
            if (ret.Status == DocumentStatus.Cancelled)
                return Result.Failure<string>($"Sales return {ret.DocumentNumber} is already cancelled.");

            // A non-null message means the company's rule forbids this cancellation. Only sales
            // returns get this check.
            var fbrBlock = FbrCancelRule.Check(company,
                $"Sales return {ret.DocumentNumber}",
                "Record a new sale for the goods instead.");
            if (fbrBlock is not null) return Result.Failure<string>(fbrBlock);

            // A return dated in a closed year is refused even though its reversal would be dated
            // today.
            var bookBlock = await BooksLock.CheckAsync(_context, company.Id, ret.ReturnDate, ct);
            if (bookBlock is not null) return Result.Failure<string>($"Sales return {ret.DocumentNumber} is dated in a closed year. {bookBlock}");

            // The default accounts must exist before the reversal posts against them.
            await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);

            // The credit note's voucher is reversed whole; stock goes back out.
            var outcome = await DocumentReversal.ReverseAsync(_context, _accounting, _inventory, company.Id,
                DocumentReferenceType.CustomerReturn, ret.Id, ret.DocumentNumber,
                JournalEntryType.Sales, today, $"Cancel sales return {ret.DocumentNumber}", userId, ct);
            // On failure nothing has yet been changed by the handler, so returning here leaves the
            // customer and invoice as they were.
            if (outcome.IsFailure) return Result.Failure<string>(outcome.Error);

            if (ret.SalesInvoiceId is { } invoiceId)
            {
                var invoice = await _context.SalesInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
                // Invoices collected on issue get neither a balance nor a paid-amount change.
                if (invoice is not null && !invoice.IsCollectedOnIssue)
                {
                    // Adding the return total back raises the customer's balance. If the customer
                    // row is not found, this step is skipped silently.
                    if (invoice.CustomerId is not null)
                    {
                        (await _context.Customers.FirstOrDefaultAsync(c => c.Id == invoice.CustomerId, ct))
                            ?.AdjustBalance(ret.TotalAmount, userId);

                        // The refund put cash in the customer's hand; hand it back up to the
                        // invoice's paid amount.
                        var reclaim = Math.Min(ret.TotalAmount, invoice.PaidAmount);
                        // For example, a return of 500 against an invoice paid 300 gives reclaim
                        // 300 and RecordPayment(-300). An invoice paid 0 gives no call.
                        if (reclaim > 0m) invoice.RecordPayment(-reclaim, userId);
                    }
                }
            }

            // Cancel runs before the save, so the status change is stored together with the
            // balance and invoice edits.
            ret.Cancel(userId);
            await _context.SaveChangesAsync(userId, ct);

            // The audit entry is written after the save, so a logging failure does not undo the
            // cancellation.
            await LogAsync("Sales", "CustomerReturn", ret.Id, ret.DocumentNumber, ret.TotalAmount, request.Reason, ct);
            return Result.Success($"Sales return {ret.DocumentNumber} cancelled.");
        }

        {
            // Purchase returns skip the company cancel rule that sales returns pass through.
            var ret = await _context.SupplierReturns
                .FirstOrDefaultAsync(r => r.Id == request.ReturnId && r.CompanyId == company.Id && !r.IsDeleted, ct);
            if (ret is null) return Result.Failure<string>("Purchase return not found.");
            if (ret.Status == DocumentStatus.Cancelled)
                return Result.Failure<string>($"Purchase return {ret.DocumentNumber} is already cancelled.");

            var bookBlock = await BooksLock.CheckAsync(_context, company.Id, ret.ReturnDate, ct);
            if (bookBlock is not null) return Result.Failure<string>($"Purchase return {ret.DocumentNumber} is dated in a closed year. {bookBlock}");

            await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);

            // The debit note's voucher is reversed whole; goods go back into stock.
            var outcome = await DocumentReversal.ReverseAsync(_context, _accounting, _inventory, company.Id,
                DocumentReferenceType.SupplierReturn, ret.Id, ret.DocumentNumber,
                JournalEntryType.Purchase, today, $"Cancel purchase return {ret.DocumentNumber}", userId, ct);
            if (outcome.IsFailure) return Result.Failure<string>(outcome.Error);

            // The supplier balance is adjusted whether or not a bill is linked. On the sales side,
            // the customer balance changes only through a linked invoice that was not collected on
            // issue.
            var supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == ret.SupplierId, ct);
            supplier?.AdjustBalance(ret.TotalAmount, userId);

            if (ret.PurchaseInvoiceId is { } billId)
            {
                var bill = await _context.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == billId, ct);
                if (bill is not null)
                {
                    // A refund was taken from the supplier; hand it back up to the bill's
                    // paid amount.
                    var reclaim = Math.Min(ret.TotalAmount, bill.PaidAmount);
                    // Bills have no collected-on-issue exemption. The reclaim is capped at the
                    // bill's paid amount, the same way as on the sales side.
                    if (reclaim > 0m) bill.RecordPayment(-reclaim, userId);
                }
            }

            ret.Cancel(userId);
            await _context.SaveChangesAsync(userId, ct);

            await LogAsync("Purchases", "SupplierReturn", ret.Id, ret.DocumentNumber, ret.TotalAmount, request.Reason, ct);
            return Result.Success($"Purchase return {ret.DocumentNumber} cancelled.");
        }
    }

    /// <summary>
    /// The message shows the total with two decimals and appends the trimmed reason only when one
    /// is given. The previous status is recorded as Active without reading it from the entity.
    /// </summary>
    private Task LogAsync(string module, string entity, Guid id, string number, decimal total,
        string? reason, CancellationToken ct) =>
        _audit.LogAsync(module, entity, id, AuditAction.Status,
            $"Cancelled return {number} of {total:N2}.{(string.IsNullOrWhiteSpace(reason) ? "" : " Reason: " + reason.Trim())}",
            previousValues: new { Number = number, Status = DocumentStatus.Active, total },
            newValues: new { Status = DocumentStatus.Cancelled, reason }, ct);
}
