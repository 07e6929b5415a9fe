/*
 * Cancels goods received notes and purchase invoices. Each handler runs the same sequence:
 * permission, active company, load the document, status and closed-year checks, dependent
 * documents, reversal date, reversal of postings, status change, save, then audit. Every check
 * returns a failure Result and stops the handler at the first problem. The invoice handler adds
 * more checks before the reversal: GD import ownership, supplier returns, payments and landed
 * cost. It also cancels the bill's own charges, then lowers the supplier balance by the bill
 * total.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

// Cancelling a GOODS RECEIVED NOTE. Stock and the Stock-in-Hand debit come off.

// A GRN's only gate is the bills made for it — and ONLY live ones. An invoice
// already cancelled neither blocks this nor is chased by it.
public record CancelGrnCommand(System.Guid GrnId, string? Reason = null, System.DateTime? ReversalDate = null)
    : IRequest<Result<string>>, IAffectsDashboardStats, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// Built fresh on each read with amount 0; Lookup fills in the GRN's total and document number.
    /// An unknown GrnId yields facts with all nulls, and a null Reason becomes an empty string.
    /// </summary>
    ApprovalTicket? INeedsApproval.Approval => new("grn", ApprovalAction.Cancel,
        0, Reason ?? "", null, GrnId)
    { Lookup = async (db, ct) => await db.GoodsReceivedNotes
        .Where(g => g.Id == GrnId)
        .Select(g => new ApprovalFacts(g.TotalAmount, g.DocumentNumber, null))
            .FirstOrDefaultAsync(ct) ?? new ApprovalFacts(null, null, null) };

    /// <summary>
    /// Always null; the date the reversal posts on is worked out in the handler through
    /// ReversalDates.
    /// </summary>
    public System.DateTime? PostingDate => null;
}

public sealed class CancelGrnCommandHandler : IRequestHandler<CancelGrnCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CancelGrnCommandHandler(IApplicationDbContext context, IAccountingService accounting,
        IInventoryService inventory, ICurrentUserService currentUser, IDateTimeProvider dateTime, IAuditService audit)
    {
        _context = context; _accounting = accounting; _inventory = inventory;
        _currentUser = currentUser; _dateTime = dateTime; _audit = audit;
    }

    /// <summary>
    /// Every check runs before EnsureDefaultAccountsAsync and the reversal, so a rejected cancel
    /// leaves the GRN and books untouched.
    /// </summary>
    public async Task<Result<string>> Handle(CancelGrnCommand request, CancellationToken ct)
    {
        // The permission gate comes before any database read.
        var denied = CancelPermission.Deny(_currentUser, "goods received notes"); if (denied is not null) return Result.Failure<string>(denied);
        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return TenantScope.MissingCompany<string>();

        // Filtering on CompanyId and IsDeleted means a GRN from another company, or a deleted one,
        // reads as "not found" rather than a separate error.
        var grn = await _context.GoodsReceivedNotes.FirstOrDefaultAsync(g => g.Id == request.GrnId && g.CompanyId == company.Id && !g.IsDeleted, ct);
        if (grn is null) return Result.Failure<string>("Goods received note not found.");
        if (grn.Status == DocumentStatus.Cancelled)
            return Result.Failure<string>($"GRN {grn.DocumentNumber} is already cancelled.");
        { var lockMsg = await BooksLock.CheckAsync(_context, company.Id, grn.ReceivedDate, ct);
          if (lockMsg is not null) return Result.Failure<string>($"GRN {grn.DocumentNumber} is dated in a closed year. {lockMsg}"); }

        // Only live bills block: deleted or already cancelled invoices are skipped. AsNoTracking
        // is used because only their numbers are read.
        var bills = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == company.Id && i.GoodsReceivedNoteId == grn.Id && !i.IsDeleted && i.Status != DocumentStatus.Cancelled)
            .Select(i => i.DocumentNumber).ToListAsync(ct);
        // With two live bills PI-1 and PI-2, the message names "PI-1, PI-2" and the GRN stays
        // posted.
        if (bills.Count > 0)
            return Result.Failure<string>($"Purchase invoice {string.Join(", ", bills)} was made for GRN {grn.DocumentNumber}. Cancel the bill first.");
        // Takes the GRN date and the optional requested date; a failure here stops the cancel
        // before any posting.
        var dated = await ReversalDates.ResolveAsync(_context, _currentUser, _dateTime, company.Id, grn.ReceivedDate, request.ReversalDate, $"GRN {grn.DocumentNumber}", ct);
        if (dated.IsFailure) return Result.Failure<string>(dated.Error);

        // Falls back to Username when UserId is null; this value stamps the reversal, the status
        // change and the save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);

        // Reverses the postings referenced to this GRN, using JournalEntryType.PurchaseInvoice and
        // the resolved date.
        var reversed = await DocumentReversal.ReverseAsync(
            _context, _accounting, _inventory, company.Id, DocumentReferenceType.GoodsReceivedNote, grn.Id, grn.DocumentNumber,
            JournalEntryType.PurchaseInvoice, dated.Value, $"Cancel GRN {grn.DocumentNumber}", userId, ct);
        if (reversed.IsFailure) return Result.Failure<string>(reversed.Error);

        // The status flips only after the reversal succeeded, and SaveChangesAsync then persists
        // the tracked GRN change.
        grn.Cancel(userId);
        await _context.SaveChangesAsync(userId, ct);
        // Written after the save, so the audit entry follows a committed cancel; the reason is
        // trimmed and omitted when blank.
        await _audit.LogAsync("Purchases", "GoodsReceivedNote", grn.Id, AuditAction.Cancelled,
            $"Cancelled GRN {grn.DocumentNumber} of {grn.TotalAmount:N2}, reversed on {dated.Value:dd MMM yyyy}." +
            (string.IsNullOrWhiteSpace(request.Reason) ? "" : " Reason: " + request.Reason.Trim()),
            new { grn.DocumentNumber, Was = DocumentStatus.Posted, grn.TotalAmount },
            new { Status = DocumentStatus.Cancelled, Reason = request.Reason }, ct);
        return Result.Success("GRN " + grn.DocumentNumber + " cancelled.");
    }
}

// Cancelling a PURCHASE INVOICE.
//
// What blocks it, before the books, are the claims that live on the bill:
//   • a PAYMENT against it;
//   • a SUPPLIER RETURN against it — the return is cancelled first.
public sealed class CancelPurchaseInvoiceCommandHandler : IRequestHandler<CancelPurchaseInvoiceCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CancelPurchaseInvoiceCommandHandler(IApplicationDbContext context, IAccountingService accounting,
        IInventoryService inventory, ICurrentUserService currentUser, IDateTimeProvider dateTime, IAuditService audit)
    {
        _context = context; _accounting = accounting; _inventory = inventory;
        _currentUser = currentUser; _dateTime = dateTime; _audit = audit;
    }

    /// <summary>
    /// Blocking checks run in this order: permission, company, existence, status, GD ownership,
    /// closed year, returns, payments, reversal date, landed cost. Only after all pass are charges
    /// cancelled and postings reversed.
    /// </summary>
    public async Task<Result<string>> Handle(CancelPurchaseInvoiceCommand request, CancellationToken ct)
    {
        var denied = CancelPermission.Deny(_currentUser, "purchase invoices"); if (denied is not null) return Result.Failure<string>(denied);
        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return TenantScope.MissingCompany<string>();

        // Scoped by company and IsDeleted exactly as the GRN lookup is.
        var bill = await _context.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == request.BillId && i.CompanyId == company.Id && !i.IsDeleted, ct);
        if (bill is null) return Result.Failure<string>("Purchase invoice not found.");
        if (bill.Status == DocumentStatus.Cancelled)
            return Result.Failure<string>($"Purchase invoice {bill.DocumentNumber} is already cancelled.");

        // A bill the GD import owns is changed or cancelled on the import.
        if (!ImportGdWork.IsRunning && await ImportGdOwnership.GdNumberAsync(_context, bill.Id, ct) is { } gdNumber)
            return Result.Failure<string>(
                $"Purchase invoice {bill.DocumentNumber} belongs to GD {gdNumber}: change or cancel it on Purchasing › Import Purchase (GD).");

        { var lockMsg = await BooksLock.CheckAsync(_context, company.Id, bill.InvoiceDate, ct);
          // The closed-year check uses the bill's InvoiceDate.
          if (lockMsg is not null) return Result.Failure<string>($"Purchase invoice {bill.DocumentNumber} is dated in a closed year. {lockMsg}"); }

        // A return against this bill goes first.
        var linkedReturns = await _context.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && r.PurchaseInvoiceId == bill.Id && !r.IsDeleted && r.Status != DocumentStatus.Cancelled)
            .Select(r => r.DocumentNumber).ToListAsync(ct);
        // Only non-deleted, non-cancelled returns count; their numbers are joined into the
        // message.
        if (linkedReturns.Count > 0)
            return Result.Failure<string>($"Purchase invoice {bill.DocumentNumber} has return {string.Join(", ", linkedReturns)}. Cancel the return first.");

        // Money paid against the bill must come back through its own cancel.
        if (bill.PaidAmount > 0)
            return Result.Failure<string>($"Rs {bill.PaidAmount:N2} has been paid against purchase invoice {bill.DocumentNumber}. Cancel that payment first, then the bill.");

        // VALIDATE BEFORE ACTING: the date and the LANDED COST are decided HERE,
        // before anything is posted or cancelled.
        var dated = await ReversalDates.ResolveAsync(_context, _currentUser, _dateTime, company.Id, bill.InvoiceDate, request.ReversalDate, $"purchase invoice {bill.DocumentNumber}", ct);
        // Resolved before landed cost is touched, because the same date is passed to each charge
        // cancel and to the reversal.
        if (dated.IsFailure) return Result.Failure<string>(dated.Error);

        // THE CHARGES COME OFF THE BILL WITH IT — validated HERE, before
        // anything else is undone, so a charge stops the cancel rather than
        // being cleaned up after it.
        var landed = await LandedCostWork.OnBillAsync(_context, company.Id, bill.Id, ct);
        // Landed cost that is the bill's own charges is allowed and cancelled below. Any other
        // landed cost on the bill blocks, and its numbers are listed in the message.
        var cancelled = landed.Where(l => !LandedCostWork.IsBillCharges(l)).Select(l => l.DocumentNumber).ToList();
        if (cancelled.Count > 0)
            return Result.Failure<string>(
                $"Purchase invoice {bill.DocumentNumber} has landed cost {string.Join(", ", cancelled)}. Cancel it on Purchasing › Landed Cost first, then the bill.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);
        // Each charge is cancelled on the reversal date with the bill's DeviceId, or an empty
        // string when that is null. The first failure returns at once, so the bill reversal below
        // never runs.
        foreach (var charge in landed)
        {
            var stops = await LandedCostWork.CancelAsync(_context, _accounting, company.Id, charge,
                dated.Value, userId, bill.DeviceId ?? "", ct);
            if (stops.IsFailure)
                return Result.Failure<string>("The charges on the bill couldn't be cancelled: " + stops.Error);
        }

        // Runs after the charges are cancelled; it reverses postings referenced to this bill.
        var reversed = await DocumentReversal.ReverseAsync(
            _context, _accounting, _inventory, company.Id, DocumentReferenceType.PurchaseInvoice, bill.Id, bill.DocumentNumber,
            JournalEntryType.PurchaseInvoice, dated.Value, $"Cancel purchase invoice {bill.DocumentNumber}", userId, ct);
        if (reversed.IsFailure) return Result.Failure<string>(reversed.Error);

        // Looked up by SupplierId alone; if no supplier is found the balance step is skipped and
        // the cancel still proceeds.
        var supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == bill.SupplierId, ct);
        // Takes the full bill total off the balance: a 1,000.00 bill lowers the supplier's balance
        // by 1,000.00.
        supplier?.AdjustBalance(-bill.TotalAmount, userId);

        // The bill, supplier balance and other tracked changes are persisted together by the
        // SaveChangesAsync that follows.
        bill.Cancel(userId);
        await _context.SaveChangesAsync(userId, ct);
        // As with the GRN, the audit entry is written only after the save succeeds.
        await _audit.LogAsync("Purchases", "PurchaseInvoice", bill.Id, AuditAction.Cancelled,
            $"Cancelled purchase invoice {bill.DocumentNumber} of {bill.TotalAmount:N2}, reversed on {dated.Value:dd MMM yyyy}." +
            (string.IsNullOrWhiteSpace(request.Reason) ? "" : " Reason: " + request.Reason.Trim()),
            new { bill.DocumentNumber, Was = DocumentStatus.Posted, bill.TotalAmount },
            new { Status = DocumentStatus.Cancelled, Reason = request.Reason }, ct);
        // The success text names the document number shown to the user.
        return Result.Success("Purchase invoice " + bill.DocumentNumber + " cancelled.");
    }
}
