/*
 * Records a payment to a supplier as a MediatR command. The handler checks permission, the active
 * company, the amount and the supplier before it makes any change. It then builds a
 * SupplierPayment under the company's next payment number, optionally links it to an invoice and
 * records the payment there, lowers the supplier's balance and saves. Only after that save does it
 * post the two-line journal entry and save again to store the entry id. It returns the document
 * number, or the message of the first check that failed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Pay a supplier against what they are owed.
/// Posts  Dr Accounts Payable / Cr Cash ,  records the payment and lowers the
///  supplier's balance. Optionally links the payment to a specific invoice,
/// which in turn settles part or all of that invoice's balance.
/// </summary>
public record CreateSupplierPaymentCommand(
    Guid SupplierId,
    decimal Amount,
    Guid? PurchaseInvoiceId = null,
    string? Reference = null,
    DateTime? Date = null
) : IRequest<Result<string>>, IAffectsDashboardStats, IPostsToBooks
{
    /// <summary>
    /// Passes the caller's Date straight through and is null when none was given, while the handler
    /// itself falls back to today's local date.
    /// </summary>
    public DateTime? PostingDate => Date;
}

public sealed class CreateSupplierPaymentCommandHandler
    : IRequestHandler<CreateSupplierPaymentCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public CreateSupplierPaymentCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
    }

    public async Task<Result<string>> Handle(CreateSupplierPaymentCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked first, so a caller without CanCreatePurchase is refused before any
        // lookup.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "pay suppliers");
        if (denied is not null) return Result.Failure<string>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null) return Result.Failure<string>("No active company for this account. Please sign in again.");

        // Zero and negative amounts are refused because the amount is later subtracted from the
        // balance and posted as both the debit and the credit.
        if (request.Amount <= 0) return Result.Failure<string>("Amount must be greater than zero.");

        // The supplier must belong to the active company and not be soft-deleted.
        var supplier = await _context.Suppliers.FirstOrDefaultAsync(
            s => s.Id == request.SupplierId && s.CompanyId == company.Id && !s.IsDeleted, cancellationToken);
        if (supplier is null) return Result.Failure<string>("Supplier not found.");

        // Falls back to the username when the current user has no UserId.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var docNo = company.GetNextPaymentNumber();
        // Only the date part is kept, so a requested 15:30 becomes midnight of that day.
        var date = request.Date?.Date ?? _dateTime.LocalNow.Date;

        var payment = new SupplierPayment(
            company.Id,
            docNo,
            request.SupplierId,
            request.Amount,
            date,
            request.Reference,
            _deviceService.DeviceId,
            userId
        );

        if (request.PurchaseInvoiceId.HasValue)
        {
            payment.LinkInvoice(request.PurchaseInvoiceId.Value);

            // The invoice must match the active company and not be deleted. If none matches, the
            // link made above stays but no invoice records the payment.
            var invoice = await _context.PurchaseInvoices.FirstOrDefaultAsync(
                i => i.Id == request.PurchaseInvoiceId && i.CompanyId == company.Id && !i.IsDeleted, cancellationToken);
            invoice?.RecordPayment(request.Amount, userId);
        }

        // The payment lowers what the company owes the supplier.
        supplier.AdjustBalance(-request.Amount, userId);

        _context.SupplierPayments.Add(payment);
        // Saves the payment, the supplier balance and any invoice change before the journal is
        // posted.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Balanced: debit accounts payable, credit cash.
        var journalEntryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            date,
            JournalEntryType.Payment,
            $"Supplier payment {docNo}",
            new[]
            {
                new JournalLineRequest("2101001", request.Amount, 0m), // Accounts Payable (Debit)
                new JournalLineRequest("1101001", 0m, request.Amount)  // Cash (Credit)
            },
            DocumentReferenceType.SupplierPayment,
            payment.Id,
            docNo,
            userId,
            cancellationToken);

        // A second save stores the journal entry id returned by the accounting service.
        payment.SetJournalEntry(journalEntryId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);

        return Result.Success(docNo);
    }
}
