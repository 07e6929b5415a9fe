/*
 * Lists a customer's unpaid invoices in the active company as DTOs for a MediatR query. Handle
 * resolves the company first and loads matching invoices read-only from the database. It then
 * builds each DTO in memory with its outstanding balance and a formatted payment-status label, and
 * returns them wrapped in a success Result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetCustomerOpenInvoicesQueryHandler : IRequestHandler<GetCustomerOpenInvoicesQuery, Result<IReadOnlyList<CustomerOpenInvoiceDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerOpenInvoicesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<CustomerOpenInvoiceDto>>> Handle(
        GetCustomerOpenInvoicesQuery request,
        CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // No active company yields a successful empty list, not a failure.
        if (company == null)
            return Result.Success<IReadOnlyList<CustomerOpenInvoiceDto>>(Array.Empty<CustomerOpenInvoiceDto>());

        // An invoice counts as open while PaidAmount is below TotalAmount; drafts, cancelled and
        // soft-deleted ones are skipped, and results run oldest first with invoice number breaking
        // date ties.
        var rows = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == company.Id
                        && i.CustomerId == request.CustomerId
                        && !i.IsDeleted
                        && i.Status != DocumentStatus.Draft
                        && i.Status != DocumentStatus.Cancelled
                        && i.PaidAmount < i.TotalAmount)
            .OrderBy(i => i.InvoiceDate)
            .ThenBy(i => i.InvoiceNumber)
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                i.TotalAmount,
                i.PaidAmount,
                i.PaymentStatus
            })
            .ToListAsync(cancellationToken);

        var list = rows.Select(i => new CustomerOpenInvoiceDto(
            i.Id,
            i.InvoiceNumber,
            i.InvoiceDate,
            i.TotalAmount,
            i.PaidAmount,
            i.TotalAmount - i.PaidAmount,
            SalesInvoicePaymentHelper.FormatPaymentStatusLabel(i.PaymentStatus)
        )).ToList();

        return Result.Success<IReadOnlyList<CustomerOpenInvoiceDto>>(list);
    }
}
