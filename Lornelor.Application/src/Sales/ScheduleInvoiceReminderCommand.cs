/*
 * Checks that a sales invoice of the current tenant's company can receive a payment reminder, then
 * returns a message naming the customer, invoice, due date and contact details. Nothing is stored
 * or sent.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Checks whether a sales invoice is eligible for a payment reminder and reports
/// where the reminder would be sent once messaging is enabled.
/// </summary>
public record ScheduleInvoiceReminderCommand(Guid InvoiceId) : IRequest<Result<string>>;

public sealed class ScheduleInvoiceReminderCommandHandler
    : IRequestHandler<ScheduleInvoiceReminderCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;

    public ScheduleInvoiceReminderCommandHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<string>> Handle(
        ScheduleInvoiceReminderCommand request,
        CancellationToken cancellationToken)
    {
        // Without a company in the tenant scope, the handler returns the scope's own failure
        // result.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<string>();

        // Cancelled and deleted invoices are filtered out in the query, so they report as not
        // found.
        var invoice = await _context.SalesInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(
                i => i.Id == request.InvoiceId && i.CompanyId == companyId && !i.IsDeleted
                     && i.Status != Lornelor.Domain.Enums.DocumentStatus.Cancelled,
                cancellationToken);

        if (invoice is null)
            return Result.Failure<string>("Invoice not found.");

        // Checks run in order: draft, paid, missing due date, missing customer. The first one that
        // applies decides the failure message.
        if (invoice.Status == Lornelor.Domain.Enums.DocumentStatus.Draft)
            return Result.Failure<string>("Draft invoices are not eligible for payment reminders.");

        if (invoice.PaymentStatus == Lornelor.Domain.Enums.PaymentStatus.Paid)
            return Result.Failure<string>("This invoice is already paid.");

        if (invoice.DueDate is null)
            return Result.Failure<string>("This invoice has no due date.");

        if (invoice.CustomerId is null)
            return Result.Failure<string>("No customer is linked to this invoice.");

        // The customer must belong to the same company and not be deleted.
        var customer = await _context.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == invoice.CustomerId.Value && c.CompanyId == companyId && !c.IsDeleted,
                cancellationToken);

        if (customer is null)
            return Result.Failure<string>("Customer not found.");

        var dueLabel = invoice.DueDate.Value.ToString("dd MMM yyyy");
        // Blank phone or email values are skipped. Both give "phone / email", only one gives that
        // value alone, and neither gives an empty string.
        var contact = string.Join(" / ", new[] { customer.Phone, customer.Email }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // An empty contact string switches the message to a prompt to add contact details.
        var message = string.IsNullOrWhiteSpace(contact)
            ? $"Add phone or email on the customer profile before SMS/email reminders go live."
            : $"Reminder will be sent to {contact} when messaging is enabled.";

        return Result.Success(
            $"Reminder queued for {customer.Name} — invoice {invoice.InvoiceNumber} due {dueLabel}. {message}");
    }
}
