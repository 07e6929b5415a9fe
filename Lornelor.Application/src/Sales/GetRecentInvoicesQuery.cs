/*
 * Returns the company's newest invoices, capped at the requested count. Like the due-today
 * handler, it fails early when TenantScope has no company. It filters by company, soft deletion
 * and cancellation inline. It projects only the columns the mapper needs, so the value-based ToDto
 * overload receives plain fields rather than an entity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Limit goes straight to Take, so the default of 10 returns at most ten rows.
/// </summary>
public record GetRecentInvoicesQuery(int Limit = 10) : IRequest<Result<IReadOnlyList<SalesInvoiceDto>>>;

public sealed class GetRecentInvoicesQueryHandler
    : IRequestHandler<GetRecentInvoicesQuery, Result<IReadOnlyList<SalesInvoiceDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetRecentInvoicesQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    {
        _context = context;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<SalesInvoiceDto>>> Handle(
        GetRecentInvoicesQuery request,
        CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<IReadOnlyList<SalesInvoiceDto>>(
                "No active company for this account. Please sign in again.");

        var today = _dateTime.LocalNow.Date;
        var rows = await _context.SalesInvoices
            .AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status != DocumentStatus.Cancelled)
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.CreatedOn)
            .Take(request.Limit)
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.CustomerId,
                i.CustomerName,
                i.TotalAmount,
                i.PaidAmount,
                i.InvoiceDate,
                i.DueDate,
                i.Status,
                i.PaymentStatus
            })
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<SalesInvoiceDto>>(
            rows.Select(i => SalesInvoiceDtoMapper.ToDto(
                    i.Id,
                    i.InvoiceNumber,
                    i.CustomerId,
                    i.CustomerName,
                    i.TotalAmount,
                    i.PaidAmount,
                    i.InvoiceDate,
                    i.DueDate,
                    i.Status,
                    i.PaymentStatus,
                    today))
                .ToList());
    }
}
