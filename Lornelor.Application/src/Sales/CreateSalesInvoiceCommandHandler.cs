/*
 * Creates a sales invoice for the active company through MediatR. Handle runs a fixed sequence:
 * permission and company checks, an optional customer lookup with a credit-limit gate, numbering,
 * building and rounding the invoice, then a first save. Only when the invoice is not a draft does
 * it apply collection and collector attribution, ensure default accounts, post a sales journal
 * entry and save again with that entry linked. Every successful path ends with an audit record and
 * a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Reads and saves through the database context and posts journals through the accounting service;
/// the other injected services supply the user, device, clock and audit log.
/// </summary>
public sealed class CreateSalesInvoiceCommandHandler
    : IRequestHandler<CreateSalesInvoiceCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;
    private readonly IAccountingService _accounting;

    public CreateSalesInvoiceCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService auditService,
        IAccountingService accounting)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _auditService = auditService;
        _accounting = accounting;
    }

        public async Task<Result<SalesInvoiceDto>> Handle(CreateSalesInvoiceCommand request, CancellationToken cancellationToken)
    {
        // The permission gate runs before any database access, so a caller without the permission
        // causes no reads or writes.
        if (!_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure<SalesInvoiceDto>("You do not have permission to create invoices.");
        }

        // Every later lookup and number is scoped to this company, so nothing can be invoiced
        // without one.
        global::Lornelor.Domain.Entities.Company? company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<SalesInvoiceDto>("Company setup is required.");
        }

        Customer? customer = null;
        // A customer is optional; when an id is given, the customer must belong to the active
        // company, must not be soft-deleted and must be active, or the request fails before
        // anything is written.
        if (request.CustomerId is Guid customerId)
        {
            customer = await _context.Customers
                .FirstOrDefaultAsync(
                    c => c.Id == customerId
                        && c.CompanyId == company.Id
                        && !c.IsDeleted,
                    cancellationToken);

            if (customer is null)
            {
                return Result.Failure<SalesInvoiceDto>("Selected customer was not found.");
            }

            if (!customer.IsActive)
            {
                return Result.Failure<SalesInvoiceDto>("Selected customer is inactive.");
            }

            // A draft commits nothing, so the credit check waits for confirmation.
            // Paid types fall outside the rule entirely: they are cash the moment
            // they are issued, so they are never credit.
            if (!request.SaveAsDraft
                && !SalesInvoicePaymentHelper.IsPaidOnIssue(request.PaymentMode)
                && CompanyOptions.Parse(company.SettingsJson).Features.EnforceCreditLimits
                && !customer.HasAvailableCredit(request.TotalAmount))
            {
                // For example, with limit 50000, outstanding 45000 and invoice 8000 under a
                // culture that groups with commas, the message reads "Limit: 50,000.00,
                // Outstanding: 45,000.00, Invoice: 8,000.00".
                return Result.Failure<SalesInvoiceDto>(
                    $"Credit limit exceeded. Limit: {customer.CreditLimit:N2}, Outstanding: {customer.OutstandingBalance:N2}, Invoice: {request.TotalAmount:N2}");
            }
        }

        // A linked customer's stored name wins; otherwise the typed name from the request is used,
        // trimmed.
        string customerName = customer?.Name ?? request.CustomerName.Trim();
        Result<string> invoiceNumberResult = await DocumentNumbers.NextSalesInvoiceAsync(
            _context,
            company,
            typed: null,
            cancellationToken: cancellationToken);
        // When the numbering helper yields no value, the company's own counter supplies the number
        // instead.
        string invoiceNumber = invoiceNumberResult.Value ?? company.GetNextInvoiceNumber();

        // The request date is preferred over the local clock, and .Date drops the time of day in
        // either case.
        DateTime invoiceDate = (request.InvoiceDate ?? _dateTime.LocalNow).Date;
        // Falls back to the username when there is no user id; this string is the actor for both
        // saves, the collection step and the journal.
        string userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Status is fixed here: Draft when SaveAsDraft is set, otherwise Confirmed.
        SalesInvoice invoice = new(
            company.Id,
            invoiceNumber,
            customer?.Id,
            customerName,
            invoiceDate,
            request.SaveAsDraft ? DocumentStatus.Draft : DocumentStatus.Confirmed,
            _deviceService.DeviceId,
            _currentUser.Username);

        invoice.SetDescription(request.Description.Trim(), _currentUser.Username);
        invoice.SetLegacyTotal(request.TotalAmount, _currentUser.Username);

        // Round-off has to land before the journal is posted so that the collected
        // amount and the receivable the customer is credited with reconcile to the
        // rupee shown on the invoice.
        invoice.RoundToRupee(
            CompanyOptions.Parse(company.SettingsJson).Invoice.RoundTotalToRupee,
            _currentUser.Username);

        invoice.SetDueDate(request.DueDate, _currentUser.Username);

        // Applied before the first save, so that how the invoice was paid is settled
        // while the invoice, not the ledger, can still be changed.
        SalesInvoicePaymentHelper.ApplyCollectionPreferences(
            invoice, request.PaymentMode, _currentUser.Username);

        _context.SalesInvoices.Add(invoice);

        // This first save persists the invoice in both modes; for a draft it is the last write
        // before the audit entry.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // A draft commits nothing: collection and journal are posted only once the invoice is confirmed.
        if (!request.SaveAsDraft)
        {
            SalesInvoicePaymentHelper.ApplyConfirmedCollection(invoice, customer, userId);

            // The collection is attributed to the user who took it, according to their role.
            CollectorLiabilityHelper.ApplyInvoiceCollectorAttribution(
                invoice,
                _currentUser.UserId,
                _currentUser.CurrentRole,
                userId);

            // Runs before posting, so that the account codes the journal lines refer to exist for
            // the company.
            await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

            // Cash received, or a receivable from the customer, depending on payment mode.
            List<JournalLineRequest> lines = [SalesInvoicePaymentHelper.CreateCollectionOrReceivableLine(invoice, _currentUser.CurrentRole)];
            // The credit side carries the request total; any round-off line returned for the
            // invoice is appended after it.
            lines.Add(new JournalLineRequest("4101001", decimal.Zero, request.TotalAmount));

            JournalLineRequest? roundOffLine = SalesInvoiceExtras.RoundOffLine(invoice);
            if (roundOffLine is not null)
            {
                lines.Add(roundOffLine);
            }

            // The journal is dated with the invoice date and carries the invoice id and number as
            // its document reference.
            Guid journalEntryId = await _accounting.PostJournalEntryAsync(
                company.Id,
                invoiceDate,
                JournalEntryType.Sales,
                $"Sales invoice {invoiceNumber} — {request.Description.Trim()}",
                lines,
                DocumentReferenceType.SalesInvoice,
                invoice.Id,
                invoiceNumber,
                userId,
                cancellationToken);

            // Links the journal entry to the invoice and saves again, so a confirmed invoice is
            // written twice.
            invoice.SetJournalEntry(journalEntryId, _currentUser.Username);
            await _context.SaveChangesAsync(userId, cancellationToken);
        }

        await _auditService.LogAsync(
            "Sales",
            nameof(SalesInvoice),
            invoice.Id,
            AuditAction.Create,
            $"Invoice '{invoice.InvoiceNumber}' created",
            newValues: new { invoice.InvoiceNumber, invoice.CustomerName, invoice.Description, invoice.TotalAmount },
            cancellationToken: cancellationToken);

        // The DTO is built with today's local date, not with the invoice date.
        return Result.Success(invoice.ToDto(_dateTime.LocalNow.Date));
    }
}
