/*
 * Voids a sales invoice of the current company after a chain of guards: permission, existence, not
 * already cancelled, books lock, the FBR rule, no live customer return, and a reversal date no
 * earlier than the invoice date. A POS sale branches to CancelPosSaleAsync; any other invoice
 * passes the accounting context and posting-period checks, is reversed if posted, and then
 * cancelled. Both paths reverse through DocumentReversal with credit-note entries and take any
 * amount still owing off the customer's balance. Each path calls SaveChangesAsync once, after the
 * cancel and releases, and writes the audit entry only after that save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.ValueObjects;

namespace Lornelor.Application.Features.Sales;

public sealed class VoidSalesInvoiceCommandHandler : IRequestHandler<VoidSalesInvoiceCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;

    public VoidSalesInvoiceCommandHandler(
        IApplicationDbContext context,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime,
        IAuditService auditService)
    {
        _context = context;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _auditService = auditService;
    }

    public async Task<Result<SalesInvoiceDto>> Handle(VoidSalesInvoiceCommand request, CancellationToken cancellationToken)
    {
        // The pattern binds a non-null denial and returns it before any database read.
        if (Purchases.CancelPermission.Deny(_currentUser, "invoices") is { } denied) return Result.Failure<SalesInvoiceDto>(denied);
        var company = await _context.RequireCompanyAsync(cancellationToken);
        // The invoice is looked up with the company id, so an id belonging to another company
        // yields not found.
        var invoice = await SalesInvoiceLookup.GetForUpdateAsync(
            _context,
            request.InvoiceId,
            company.Id,
            cancellationToken);

        if (invoice is null)
            return Result.Failure<SalesInvoiceDto>(Error.NotFound("SalesInvoice", request.InvoiceId));

        // A null reason becomes an empty string, so Cancel and the audit never receive null. A
        // whitespace-only reason trims to empty and is left out of the audit text.
        var reason = request.Reason?.Trim() ?? string.Empty;

        // This runs before the books lock, so a second void reports AlreadyVoided rather than a
        // lock message.
        if (invoice.Status == DocumentStatus.Cancelled)
            return Result.Failure<SalesInvoiceDto>(new Error("Sales.AlreadyVoided", "The invoice is already voided."));
        // The lock is tested against the invoice date, not the reversal date; its message is
        // prefixed with the invoice number and the date formatted as dd MMM yyyy.
        if (await BooksLock.CheckAsync(_context, company.Id, invoice.InvoiceDate, cancellationToken) is { } locked)
            return Result.Failure<SalesInvoiceDto>($"Invoice {invoice.InvoiceNumber} is dated {invoice.InvoiceDate:dd MMM yyyy}. {locked}");

        // FBR holds a reported invoice, so it is corrected with a credit note, not voided (nor edited).
        var fbrBlock = FbrCancelRule.Check(company, $"Invoice {invoice.InvoiceNumber}",
            fbrInvoiceNumber: invoice.FbrInvoiceNumber, unpostedMayCancel: invoice.FbrPostedOn is null);
        // The unposted flag is true only while FbrPostedOn is null.
        if (fbrBlock is not null) return Result.Failure<SalesInvoiceDto>(fbrBlock);

        // A return against this invoice goes first: the void takes back all of the invoice.
        var linkedReturns = await _context.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && r.SalesInvoiceId == invoice.Id && !r.IsDeleted && r.Status != DocumentStatus.Cancelled)
            .Select(r => r.DocumentNumber).ToListAsync(cancellationToken);
        // Only returns that are neither deleted nor cancelled count, and all their numbers are
        // joined with commas in the message.
        if (linkedReturns.Count > 0)
            return Result.Failure<SalesInvoiceDto>($"Invoice {invoice.InvoiceNumber} has return {string.Join(", ", linkedReturns)}. Cancel the return first.");

        // Only the date parts are compared, so a reversal on the invoice day passes. A null
        // ReversalDate skips this check and later falls back to today.
        if (request.ReversalDate.HasValue && request.ReversalDate.Value.Date < invoice.InvoiceDate.Date)
            return Result.Failure<SalesInvoiceDto>(
                Error.Validation("ReversalDate", "The reversal date cannot be before the invoice date."));

        // A POS sale is cancelled rather than voided, and it returns the goods to stock.
        if (invoice.IsPosSale)
        {
            var posReversalDate = request.ReversalDate ?? _dateTime.LocalNow.Date;

            // Admins skip the period check. For everyone else the check uses the reversal date,
            // not the invoice date.
            if (!_currentUser.IsAdmin)
            {
                var posUserId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
                var posPeriod = await _context.ValidatePostingPeriodAsync(
                    company.Id,
                    posReversalDate,
                    "inventory transaction",
                    posUserId,
                    cancellationToken,
                    request.FinancialYearId);

                if (posPeriod.IsFailure)
                    return Result.Failure<SalesInvoiceDto>(posPeriod.Error);
            }

            // The POS path returns here, so it never reads the accounting context and never
            // touches load sheets.
            return await CancelPosSaleAsync(invoice, company.Id, reason, posReversalDate, cancellationToken);
        }

        // The context is only checked for failure; a failure stops the void before anything is
        // changed.
        var contextResult = await _context.GetCurrentAccountingContextAsync(cancellationToken, request.FinancialYearId);
        if (contextResult.IsFailure)
            return Result.Failure<SalesInvoiceDto>(contextResult.Error);

        // Both values are read before Cancel changes the status. They drive the messages and the
        // audit's old state.
        var wasPosted = invoice.Status == DocumentStatus.Posted;
        var previousStatus = invoice.Status;
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Reversing entries are dated on the requested reversal date, or on the void day.
        var reversalEffectiveDate = request.ReversalDate ?? _dateTime.LocalNow.Date;

        if (!_currentUser.IsAdmin)
        {
            var inventoryPeriod = await _context.ValidatePostingPeriodAsync(
                company.Id,
                reversalEffectiveDate,
                "inventory transaction",
                userId,
                cancellationToken,
                request.FinancialYearId);

            if (inventoryPeriod.IsFailure)
                return Result.Failure<SalesInvoiceDto>(inventoryPeriod.Error);
        }

        // This runs on both the draft and the posted path, before any reversal.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        // A posted invoice must be corrected with a reversing entry, not erased.
        if (wasPosted)
        {
            var reversal = await DocumentReversal.ReverseAsync(
                _context,
                _accounting,
                _inventory,
                company.Id,
                DocumentReferenceType.SalesInvoice,
                invoice.Id,
                invoice.InvoiceNumber,
                JournalEntryType.CreditNote,
                reversalEffectiveDate,
                $"Cancel sales invoice {invoice.InvoiceNumber}",
                userId,
                cancellationToken);

            // A failed reversal returns before Cancel, so the invoice keeps its status.
            if (reversal.IsFailure)
                return Result.Failure<SalesInvoiceDto>(reversal.Error);

            // The receivable the reversal takes out of the books comes off the customer's balance too.
            if (!invoice.IsCollectedOnIssue)
                await TakeOffAccountAsync(invoice, invoice.TotalAmount, userId, cancellationToken);
        }

        // Cancel follows the reversal, which is what keeps a failed reversal from leaving a
        // cancelled but unreversed invoice.
        invoice.Cancel(userId, reason);

        // Release the pending charges held against this invoice.
        await PendingCharges.ReleaseAsync(_context, invoice.Id, userId, cancellationToken);
        // Only the non-POS path clears load sheets.
        await Distribution.LoadSheetInvoices.CancelledAsync(_context, invoice, userId, cancellationToken);

        // One save carries the cancellation, the balance adjustment and the releases. A failing
        // save therefore leaves no audit entry.
        await _context.SaveChangesAsync(userId, cancellationToken);

        await LogVoidAsync(
            invoice,
            previousStatus,
            reason,
            wasPosted
                ? $"Posted invoice voided: {invoice.InvoiceNumber}. Reversing entries dated {reversalEffectiveDate:dd MMM yyyy}."
                : $"Draft invoice voided: {invoice.InvoiceNumber}.",
            cancellationToken);

        // The DTO is mapped with today's local date, and its message depends on whether the
        // invoice was posted.
        return Result.Success(SalesInvoiceDtoMapper.ToDto(
            invoice,
            _dateTime.LocalNow.Date,
            wasPosted ? "Invoice voided and a reversing entry was posted." : "Draft invoice voided."));
    }

    /// <summary>
    /// Withdraws a POS sale: give the goods back to stock and unwind the cash. The sale keeps
    /// its number and stands as a void, pulled out by reversing entries on the reversal date.
    /// </summary>
    private async Task<Result<SalesInvoiceDto>> CancelPosSaleAsync(
        SalesInvoice invoice,
        Guid companyId,
        string reason,
        DateTime reversalDate,
        CancellationToken cancellationToken)
    {
        // As in Handle, the user id falls back to the username, and default accounts are ensured
        // before the reversal.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(companyId, userId, cancellationToken);

        var reversal = await DocumentReversal.ReverseAsync(
            _context,
            _accounting,
            _inventory,
            companyId,
            DocumentReferenceType.SalesInvoice,
            invoice.Id,
            invoice.InvoiceNumber,
            JournalEntryType.CreditNote,
            reversalDate,
            $"Cancel POS sale {invoice.InvoiceNumber}",
            userId,
            cancellationToken);

        if (reversal.IsFailure)
            return Result.Failure<SalesInvoiceDto>(reversal.Error);

        // The part of the sale put on the customer's account comes off it again.
        var onAccount = invoice.TotalAmount - invoice.PosCashPaid - invoice.PosCardPaid - invoice.PosWalletPaid;
        // Worked example: a total of 1,000 paid with 600 cash and 300 card leaves 100 on account,
        // and 100 comes off the balance. A fully paid or overpaid sale gives zero or less, so the
        // balance is left alone.
        if (!invoice.IsCollectedOnIssue && onAccount > 0)
            await TakeOffAccountAsync(invoice, onAccount, userId, cancellationToken);

        // The invoice is cancelled only after a successful reversal, the same order as in Handle.
        invoice.Cancel(userId, reason);

        await PendingCharges.ReleaseAsync(_context, invoice.Id, userId, cancellationToken);

        await _context.SaveChangesAsync(userId, cancellationToken);

        // The old status is passed as Posted whatever the invoice held. The text reports the full
        // total, not the on-account part.
        await LogVoidAsync(
            invoice,
            DocumentStatus.Posted,
            reason,
            $"POS sale cancelled: goods back in stock, {invoice.TotalAmount:N2} back out of cash, dated {reversalDate:dd MMM yyyy}.",
            cancellationToken);

        return Result.Success(SalesInvoiceDtoMapper.ToDto(
            invoice,
            _dateTime.LocalNow.Date,
            $"POS sale cancelled. Its entries are reversed on {reversalDate:dd MMM yyyy}."));
    }

    /// <summary>Takes what the invoice left owing off its customer's balance (saved with the void).</summary>
    private async Task TakeOffAccountAsync(SalesInvoice invoice, decimal amount, string userId, CancellationToken cancellationToken)
    {
        // When no customer matches, nothing is adjusted and no error is raised. The amount is
        // negated, so the balance goes down.
        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == invoice.CustomerId, cancellationToken);
        customer?.AdjustBalance(-amount, userId);
    }

    private Task LogVoidAsync(
        SalesInvoice invoice,
        DocumentStatus previousStatus,
        string reason,
        string detail,
        CancellationToken cancellationToken)
    {
        // The reason is appended only when it is not blank. The old state records the number,
        // status and total; the new state records Cancelled and the reason.
        return _auditService.LogAsync(
            "Sales",
            "SalesInvoice",
            invoice.Id,
            AuditAction.Void,
            $"Voided invoice {invoice.InvoiceNumber}. {detail}" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : $" Reason: {reason}"),
            new { InvoiceNumber = invoice.InvoiceNumber, Status = previousStatus, invoice.TotalAmount },
            new { Status = DocumentStatus.Cancelled, Reason = reason },
            cancellationToken);
    }
}
