/*
 * Edits a draft sales invoice and, when SaveAsDraft is false, also confirms it and posts a journal
 * entry for it. The command asks for approval only on a confirming save, and its lookup supplies
 * the invoice number. The handler checks, in order, permission, the active company, the invoice
 * (same company, not deleted), the books lock, draft status, the customer and, when enabled, the
 * credit limit. It then applies the edits and saves. On confirmation it posts the journal and
 * saves again to store the entry's id on the invoice.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record UpdateQuickSalesInvoiceDraftCommand(
    Guid InvoiceId,
    Guid CustomerId,
    decimal TotalAmount,
    string Description,
    DateTime? DueDate = null,
    InvoicePaymentMode? PaymentMode = null,
    bool SaveAsDraft = true) : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>
    /// A draft save yields no ticket, so only confirmation goes through approval. The ticket
    /// carries the requested total and description under the Create action.
    /// </summary>
    ApprovalTicket? INeedsApproval.Approval => SaveAsDraft ? null : new ApprovalTicket(
        "sales-invoice", ApprovalAction.Create, TotalAmount, Description,
        TargetId: InvoiceId, CustomerId: CustomerId)
    {
        Lookup = async (db, ct) =>
        {
            // Only the number is projected, so an unknown id gives a null number in the facts.
            var number = await db.SalesInvoices
                .Where(i => i.Id == InvoiceId)
                .Select(i => i.InvoiceNumber)
                .FirstOrDefaultAsync(ct);

            return new ApprovalFacts(
                null,
                number,
                null);
        }
    };
}

public sealed class UpdateQuickSalesInvoiceDraftCommandHandler
    : IRequestHandler<UpdateQuickSalesInvoiceDraftCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAccountingService _accounting;

    public UpdateQuickSalesInvoiceDraftCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime,
        IAccountingService accounting)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _accounting = accounting;
    }

    public async Task<Result<SalesInvoiceDto>> Handle(
        UpdateQuickSalesInvoiceDraftCommand request,
        CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure<SalesInvoiceDto>("You do not have permission to edit invoices.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);

        if (company is null)
        {
            return Result.Failure<SalesInvoiceDto>("Company setup is required.");
        }

        var invoice = await _context.SalesInvoices
            .FirstOrDefaultAsync(i => i.Id == request.InvoiceId && i.CompanyId == company.Id && !i.IsDeleted, cancellationToken);

        if (invoice is null)
        {
            return Result.Failure<SalesInvoiceDto>("Invoice not found.");
        }

        // This runs before the draft-status check, so a non-draft invoice dated in a closed year
        // gets the lock message. The stored invoice date is used because this command never
        // changes it.
        var lockReason = await BooksLock.CheckAsync(_context, company.Id, invoice.InvoiceDate, cancellationToken);
        if (lockReason is not null)
        {
            return Result.Failure<SalesInvoiceDto>($"Invoice {invoice.InvoiceNumber} is dated in a closed year. {lockReason}");
        }

        if (invoice.Status != DocumentStatus.Draft)
        {
            return Result.Failure<SalesInvoiceDto>("Only draft invoices can be updated.");
        }

        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.CompanyId == company.Id && !c.IsDeleted, cancellationToken);

        if (customer is null)
        {
            return Result.Failure<SalesInvoiceDto>("Selected customer was not found.");
        }

        if (!customer.IsActive)
        {
            return Result.Failure<SalesInvoiceDto>("Selected customer is inactive.");
        }

        // Falls back to the username when the current user has no id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The credit check applies only when confirming, when the payment mode is not paid on
        // issue, and when the company settings enforce limits. All four conditions must hold for
        // the failure.
        if (!request.SaveAsDraft
            && !SalesInvoicePaymentHelper.IsPaidOnIssue(request.PaymentMode)
            && Company.CompanyOptions.Parse(company.SettingsJson).Features.EnforceCreditLimits
            && !customer.HasAvailableCredit(request.TotalAmount))
        {
            return Result.Failure<SalesInvoiceDto>(
                $"Credit limit exceeded. Limit: {customer.CreditLimit:N2}, Outstanding: {customer.OutstandingBalance:N2}, Invoice: {request.TotalAmount:N2}");
        }

        // These edits apply on both paths; the description is trimmed before it is stored.
        invoice.UpdateCustomer(customer.Id, customer.Name, userId);
        invoice.SetDescription(request.Description.Trim(), userId);
        invoice.SetLegacyTotal(request.TotalAmount, userId);
        invoice.SetDueDate(request.DueDate, userId);
        SalesInvoicePaymentHelper.ApplyCollectionPreferences(invoice, request.PaymentMode, userId);

        // Confirmation, confirmed-collection handling and collector attribution change only the
        // tracked entity, and the next save persists them together with the edits.
        if (!request.SaveAsDraft)
        {
            invoice.Confirm(userId);
            SalesInvoicePaymentHelper.ApplyConfirmedCollection(invoice, customer, userId);

            CollectorLiabilityHelper.ApplyInvoiceCollectorAttribution(
                invoice,
                _currentUser.UserId,
                _currentUser.CurrentRole,
                userId);
        }

        // The invoice changes are saved before any journal work starts.
        await _context.SaveChangesAsync(userId, cancellationToken);

        if (!request.SaveAsDraft)
        {
            // Runs on every confirmation, before posting.
            await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);
            // The entry is dated with the invoice date. It has two lines: the helper's
            // collection-or-receivable line, and a line for the fixed account code carrying 0 and
            // the request total.
            var journalEntryId = await _accounting.PostJournalEntryAsync(
                company.Id,
                invoice.InvoiceDate,
                JournalEntryType.Automated,
                $"Sales invoice {invoice.InvoiceNumber} — {request.Description.Trim()}",
                new[]
                {
                    SalesInvoicePaymentHelper.CreateCollectionOrReceivableLine(invoice, _currentUser.CurrentRole),
                    new JournalLineRequest("4101001", 0, request.TotalAmount)
                },
                DocumentReferenceType.SalesInvoice,
                invoice.Id,
                invoice.InvoiceNumber,
                userId,
                cancellationToken);

            // The second save stores the link from the invoice to the posted entry.
            invoice.SetJournalEntry(journalEntryId, userId);
            await _context.SaveChangesAsync(userId, cancellationToken);
        }

        // The DTO is built against today's local date, and only drafts get the "Draft updated."
        // message.
        return Result.Success(SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date, request.SaveAsDraft ? "Draft updated." : null));
    }
}
