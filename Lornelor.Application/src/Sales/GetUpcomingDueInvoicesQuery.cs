/*
 * Returns up to Limit unpaid invoices with a due date, soonest first, for the company in the
 * current tenant scope. The handler checks that scope first. Filtering, ordering, limiting and
 * projection then run in one database query, and DTOs are built in memory using today's local
 * date.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>Unpaid invoices with a due date, ordered by soonest due date.</summary>
public record GetUpcomingDueInvoicesQuery(int Limit = 10) : IRequest<Result<IReadOnlyList<SalesInvoiceDto>>>;

public sealed class GetUpcomingDueInvoicesQueryHandler(
    IApplicationDbContext context,
    IDateTimeProvider dateTime)
    : IRequestHandler<GetUpcomingDueInvoicesQuery, Result<IReadOnlyList<SalesInvoiceDto>>>
{
    public async Task<Result<IReadOnlyList<SalesInvoiceDto>>> Handle(
        GetUpcomingDueInvoicesQuery request, CancellationToken cancellationToken)
    {
        // Without a company id the query never runs, and a failure result is returned instead.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<IReadOnlyList<SalesInvoiceDto>>(
                "No active company for this account. Please sign in again.");

        // Takes the date part only, once, so every DTO is mapped against the same day.
        var today = dateTime.LocalNow.Date;
        // Filtering and ordering come before Take, so the limit keeps the soonest-due invoices
        // rather than an arbitrary set.
        var invoices = await context.SalesInvoices
            .AsNoTracking()
            .ForReporting(companyId)
            .Where(i => i.PaymentStatus != PaymentStatus.Paid && i.DueDate != null)
            .OrderBy(i => i.DueDate)
            .Take(request.Limit)
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.CustomerId, i.CustomerName, i.TotalAmount,
                i.PaidAmount, i.InvoiceDate, i.DueDate, i.Status, i.PaymentStatus
            })
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<SalesInvoiceDto>>(invoices
            .Select(i => SalesInvoiceDtoMapper.ToDto(
                i.Id, i.InvoiceNumber, i.CustomerId, i.CustomerName, i.TotalAmount,
                i.PaidAmount, i.InvoiceDate, i.DueDate, i.Status, i.PaymentStatus, today, null))
            .ToList());
    }
}
