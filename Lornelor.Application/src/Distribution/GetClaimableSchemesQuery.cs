using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Given a supplier and a period, returns the total trade discount taken on
/// lines of invoices to customers for that supplier's products within the
/// period.
///
/// This drives the pre-filled amount on a new claim. It is advisory, not a
/// gate: the figure is the starting point the user works from. Only the
/// discount already given counts. Rounded to two places.
/// </summary>
public sealed record GetClaimableSchemesQuery(
    Guid SupplierId,
    DateTime From,
    DateTime To) : IRequest<Result<decimal>>;

/// <summary>
/// Lines are attributed only by the product's current default supplier, so changing that default
/// moves past discounts to the new supplier.
/// </summary>
public sealed class GetClaimableSchemesQueryHandler
    : IRequestHandler<GetClaimableSchemesQuery, Result<decimal>>
{
    private readonly IApplicationDbContext _db;

    public GetClaimableSchemesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<decimal>> Handle(
        GetClaimableSchemesQuery request, CancellationToken ct)
    {
        // Without a company in scope no total is computed.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<decimal>();

        // Inclusive on both ends, measured in whole days; the upper bound is
        // the following day, exclusive, so an invoice dated the last day still
        // counts.
        var from = request.From.Date;
        // Any time on the To day becomes the midnight that starts the next day; a To earlier than
        // From leaves an empty range and a total of 0.
        var to = request.To.Date.AddDays(1);

        // The supplier's products, linked through the product's default
        // supplier.
        var supplierProducts = _db.Products
            .Where(p => p.CompanyId == companyId && p.DefaultSupplierId == request.SupplierId)
            .Select(p => p.Id);

        // SQL SUM over the discount column — never materialising invoice
        // history. The date filter is the invoice's own invoice date because a
        // trade discount is claimed for the period it was given.
        var total = await _db.SalesInvoiceLines
            .AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(),
                  l => l.SalesInvoiceId,
                  i => i.Id,
                  (l, i) => new { l, i })
            .Where(x => x.i.CompanyId == companyId
                        && !x.i.IsDeleted
                        && x.i.InvoiceDate >= from && x.i.InvoiceDate < to
                        // Draft and Voided never stand as a committed sale.
                        && x.i.Status != Lornelor.Domain.Enums.DocumentStatus.Draft
                        && x.i.Status != Lornelor.Domain.Enums.DocumentStatus.Voided
                        && supplierProducts.Contains(x.l.ProductId))
            .SumAsync(x => (decimal?)x.l.DiscountAmount, ct);

        // A null sum, as SQL gives over no rows, is reported as 0. Math.Round rounds half to even:
        // 12.345 becomes 12.34, 12.355 becomes 12.36.
        return Result.Success(Math.Round(total ?? 0m, 2));
    }
}
