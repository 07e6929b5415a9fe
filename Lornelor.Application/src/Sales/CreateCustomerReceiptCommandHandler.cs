/*
 * Records a payment from a customer, either against one confirmed sales invoice or on account, and
 * posts a balanced two-line journal entry for it. Handle checks permission, active company,
 * amount, payment mode and customer, then resolves the collector through ResolveCollectorAsync. It
 * validates the invoice or the outstanding balance and creates the receipt. It updates invoice and
 * customer balances and saves. Only then does it post the journal entry, link it to the receipt in
 * a second save, and write an audit record holding before and after values.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records a customer payment: reduces the outstanding balance, optionally
/// applies it to an invoice, and posts a matching journal entry with the
/// collector attribution.
/// </summary>
public sealed class CreateCustomerReceiptCommandHandler
    : IRequestHandler<CreateCustomerReceiptCommand, Result<CreateCustomerReceiptResult>>
{
    /// <summary>
    /// Services supplied through the constructor; the handler keeps no other state, so every value
    /// it uses per request is read inside Handle.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;

    public CreateCustomerReceiptCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService auditService)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _auditService = auditService;
    }

    public async Task<Result<CreateCustomerReceiptResult>> Handle(
        CreateCustomerReceiptCommand request, CancellationToken cancellationToken)
    {
        // Either permission is enough; a caller with neither is rejected before any database
        // access.
        bool canRecord = _currentUser.HasPermission("CanCreateInvoice")
                         || _currentUser.HasPermission("CanManageCompany");
        if (!canRecord)
            return Result.Failure<CreateCustomerReceiptResult>(
                "You do not have permission to record payments.");

        // Every later lookup is filtered by this company's id, so customers, invoices and
        // collectors from other companies are reported as not found.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null)
            return Result.Failure<CreateCustomerReceiptResult>(
                "No active company for this account. Please sign in again.");

        if (request.Amount <= 0)
            return Result.Failure<CreateCustomerReceiptResult>(
                "Amount must be greater than zero.");

        // Enum.IsDefined rejects numeric values that are not declared members of
        // InvoicePaymentMode, which a plain cast would let through.
        if (!Enum.IsDefined(typeof(InvoicePaymentMode), request.PaymentMode))
            return Result.Failure<CreateCustomerReceiptResult>(
                "Invalid payment mode.");

        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId &&
                                      c.CompanyId == company.Id &&
                                      !c.IsDeleted, cancellationToken);
        if (customer == null)
            return Result.Failure<CreateCustomerReceiptResult>("Customer not found.");

        // Resolve which collector user owns the payment.
        var collectorResult = await ResolveCollectorAsync(company.Id,
            request.CollectedByUserId, cancellationToken);
        if (collectorResult.IsFailure)
            return Result.Failure<CreateCustomerReceiptResult>(collectorResult.Error!);
        var (collectorUserId, collectorRole) = collectorResult.Value;

        // Falls back to the username when there is no user id; this string is the actor passed to
        // every mutation, save and journal call below.
        string? currentUserId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Only the date part is kept, whether it comes from the request or from the provider's
        // local clock, so the receipt and journal share a midnight-based date.
        var receiptDate = (request.Date ?? _dateTime.LocalNow).Date;

        // Snapshots taken before any change, used only for the audit record's previous values.
        var outstandingBefore = customer.OutstandingBalance;
        SalesInvoice? invoice = null;
        decimal? invoiceBalanceBefore = null;
        decimal? invoicePaidBefore = null;

        if (request.SalesInvoiceId.HasValue)
        {
            var invoiceId = request.SalesInvoiceId.Value;
            invoice = await _context.SalesInvoices
                .FirstOrDefaultAsync(i => i.Id == invoiceId &&
                                          i.CompanyId == company.Id &&
                                          !i.IsDeleted, cancellationToken);
            if (invoice == null)
                return Result.Failure<CreateCustomerReceiptResult>("Invoice not found.");
            if (invoice.CustomerId != customer.Id)
                return Result.Failure<CreateCustomerReceiptResult>(
                    "Invoice does not belong to this customer.");
            // Only Draft and Cancelled are rejected here; any other status may receive a payment.
            if (invoice.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
                return Result.Failure<CreateCustomerReceiptResult>(
                    "Only confirmed invoices can receive payments.");

            // Example: total 1,000 and paid 400 give a balance due of 600. An amount of 700 is
            // rejected, while 600 passes and records balance-before 600 and paid-before 400.
            var balanceDue = invoice.TotalAmount - invoice.PaidAmount;
            if (balanceDue <= 0)
                return Result.Failure<CreateCustomerReceiptResult>(
                    "Invoice is already fully paid.");
            if (request.Amount > balanceDue)
                return Result.Failure<CreateCustomerReceiptResult>(
                    $"Amount exceeds invoice balance due (? {balanceDue:N2}).");

            invoiceBalanceBefore = balanceDue;
            invoicePaidBefore = invoice.PaidAmount;
        }
        else
        {
            // On-account / running-account receipt. Cap at outstanding balance
            // if one exists (to avoid silently crediting the customer).
            if (request.Amount > customer.OutstandingBalance && customer.OutstandingBalance > 0)
                return Result.Failure<CreateCustomerReceiptResult>(
                    $"Amount exceeds customer outstanding balance (? {customer.OutstandingBalance:N2}).");
        }

        // The number is drawn from the company only after all validation has passed, so failed
        // requests do not consume one.
        var receiptNumber = company.GetNextPaymentNumber();

        var receipt = new CustomerReceipt(
            company.Id,
            receiptNumber,
            request.CustomerId,
            request.Amount,
            receiptDate,
            request.Reference,
            request.PaymentMode,
            collectorUserId,
            _deviceService.DeviceId,
            currentUserId);

        // The invoice is linked and credited only on the invoice path; the customer balance is
        // reduced in both paths.
        if (invoice != null)
        {
            receipt.LinkInvoice(invoice.Id);
            invoice.RecordPayment(request.Amount, currentUserId);
        }

        // The amount is negated, so a payment of 300 is passed to AdjustBalance as -300.
        customer.AdjustBalance(-request.Amount, currentUserId);
        _context.CustomerReceipts.Add(receipt);
        // This first save persists the receipt, the invoice payment and the balance change
        // together, before any journal entry exists.
        await _context.SaveChangesAsync(currentUserId, cancellationToken);

        // --- Accounting ---
        await _accounting.EnsureDefaultAccountsAsync(company.Id, currentUserId, cancellationToken);

        // The debit account depends on the collector's role and the payment mode.
        var debitAccount = CollectorLiabilityHelper.DebitAccountForReceipt(
            collectorRole, request.PaymentMode);

        // Fixed credit account for every receipt, whatever the mode or collector.
        const string revenueAccount = "1103001";

        // One debit and one credit of the same amount, so the entry always balances.
        var journalLines = new[]
        {
            new JournalLineRequest(debitAccount, request.Amount, 0m),
            new JournalLineRequest(revenueAccount, 0m, request.Amount),
        };

        // The description appends the invoice number only when an invoice was linked, and the
        // entry carries the receipt's id and number as its document reference.
        var journalEntryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            receiptDate,
            JournalEntryType.CashReceipt,
            $"Customer receipt {receiptNumber}" +
            (invoice == null ? string.Empty : $" for invoice {invoice.InvoiceNumber}"),
            journalLines,
            DocumentReferenceType.CustomerReceipt,
            receipt.Id,
            receiptNumber,
            currentUserId,
            cancellationToken);

        // A second save is needed because the journal id is only known after posting, which
        // happens after the first save.
        receipt.SetJournalEntry(journalEntryId, currentUserId);
        await _context.SaveChangesAsync(currentUserId, cancellationToken);

        // Logged after both saves, so the new values reflect the balances and payment status as
        // changed by this receipt.
        await _auditService.LogAsync(
            module: "Sales",
            entityName: "CustomerReceipt",
            entityId: receipt.Id,
            action: AuditAction.Create,
            description: $"Recorded customer payment {receiptNumber} of {request.Amount:N2} " +
                         $"({request.PaymentMode}). Collector {collectorUserId}. " +
                         $"Dr {debitAccount} / Cr {revenueAccount}. Journal {journalEntryId}.",
            previousValues: new
            {
                outstandingBalance = outstandingBefore,
                invoiceBalanceDue = invoiceBalanceBefore,
                invoicePaidAmount = invoicePaidBefore,
            },
            newValues: new
            {
                receiptNumber = receipt.DocumentNumber,
                customerId = receipt.CustomerId,
                invoiceId = receipt.SalesInvoiceId,
                amount = receipt.Amount,
                paymentMode = request.PaymentMode,
                collectedByUserId = collectorUserId,
                debitAccount = debitAccount,
                creditAccount = revenueAccount,
                journalEntryId = journalEntryId,
                outstandingBalanceAfter = customer.OutstandingBalance,
                invoicePaidAmountAfter = invoice?.PaidAmount,
                invoicePaymentStatus = invoice?.PaymentStatus,
            },
            cancellationToken: cancellationToken);

        // The returned outstanding balance is the customer's value after the adjustment.
        return Result.Success(new CreateCustomerReceiptResult(
            receipt.Id,
            receiptNumber,
            journalEntryId,
            customer.OutstandingBalance,
            debitAccount,
            revenueAccount,
            collectorUserId));
    }

    /// <summary>
    /// Collector attribution rules:
    /// <list type="number">
    ///   <item>If a collector user is specified in the request AND the caller
    ///         has CanManageCompany or is that user, the payment is attributed
    ///         to that user.</item>
    ///   <item>Otherwise, if the caller is a logged-in user, the payment is
    ///         attributed to the caller.</item>
    ///   <item>If there is no user context, attribution is left null.</item>
    /// </list>
    /// </summary>
    private async Task<Result<(Guid? CollectorUserId, UserRole? CollectorRole)>> ResolveCollectorAsync(
        Guid companyId,
        Guid? requestedCollectorId,
        CancellationToken cancellationToken)
    {
        // A Guid.Empty collector id is treated the same as no collector supplied.
        if (requestedCollectorId.HasValue && requestedCollectorId.Value != Guid.Empty)
        {
            // The comparison is between nullable ids, so a caller with no user id never matches
            // and needs CanManageCompany to name a collector.
            if (!_currentUser.HasPermission("CanManageCompany")
                && requestedCollectorId != _currentUser.UserId)
            {
                return Result.Failure<(Guid? CollectorUserId, UserRole? CollectorRole)>(
                    "You can only record payments as yourself.");
            }

            // The collector must belong to the same company, be active and not deleted. The row is
            // read without tracking because only its id and role are used.
            var user = await _context.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(u =>
                    u.Id == requestedCollectorId.Value &&
                    u.CompanyId == companyId &&
                    !u.IsDeleted &&
                    u.IsActive, cancellationToken);
            if (user == null)
                return Result.Failure<(Guid? CollectorUserId, UserRole? CollectorRole)>(
                    "Collector user not found.");

            return Result.Success<(Guid? CollectorUserId, UserRole? CollectorRole)>(
                (user.Id, user.Role));
        }

        // With no explicit collector, the caller becomes the collector and their current role
        // selects the debit account.
        if (_currentUser.UserId.HasValue)
        {
            var selfRole = _currentUser.CurrentRole;
            return Result.Success<(Guid? CollectorUserId, UserRole? CollectorRole)>(
                (_currentUser.UserId.Value, selfRole));
        }

        // Without a user id the collector stays null, but the current role is still returned for
        // the debit account choice.
        return Result.Success<(Guid? CollectorUserId, UserRole? CollectorRole)>(
            (null, _currentUser.CurrentRole));
    }
}
