// The second copy that stood in GetSalesDetail.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
namespace Lornelor.Application.Features.Reporting;


/// <summary>
/// Both date bounds are inclusive and compare full date-times; Limit caps the number of rows
/// returned and is 15000 when not given.
/// </summary>
public sealed record GetSalesDetailQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? CustomerId = null,
    Guid? ProductId = null,
    int Limit = 15000)
    : IRequest<Result<IReadOnlyList<SalesDetailRowDto>>>;

/// <summary>
/// Lists the posted sales invoice lines of the current company as report rows, newest invoice
/// first.
/// </summary>
public sealed class GetSalesDetailQueryHandler
    : IRequestHandler<GetSalesDetailQuery, Result<IReadOnlyList<SalesDetailRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetSalesDetailQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
        => (_db, _clock) = (db, clock);

    public async Task<Result<IReadOnlyList<SalesDetailRowDto>>> Handle(
        GetSalesDetailQuery q, CancellationToken ct)
    {
        // The company comes from the database context, not from the query.
        var companyId = _db.CompanyId;

        // Only posted invoices count; each filter below is applied only when its value is given.
        var lines = _db.SalesInvoiceLines.Where(
            l => l.SalesInvoice.CompanyId == companyId && l.SalesInvoice.IsPosted);

        if (q.FromDate.HasValue) lines = lines.Where(l => l.SalesInvoice.InvoiceDate >= q.FromDate.Value);
        if (q.ToDate.HasValue) lines = lines.Where(l => l.SalesInvoice.InvoiceDate <= q.ToDate.Value);
        if (q.CustomerId.HasValue) lines = lines.Where(l => l.SalesInvoice.CustomerId == q.CustomerId.Value);
        if (q.ProductId.HasValue) lines = lines.Where(l => l.ProductId == q.ProductId.Value);

        // Sorting comes before Take, so the limit keeps the newest lines. The line value is
        // TaxableValue when above zero, else quantity times rate, so 3 at 50 gives 150. A missing
        // brand gives an empty string, and the warehouse is that of the product's first stock row,
        // or null when it has none.
        var rows = await lines
            .OrderByDescending(l => l.SalesInvoice.InvoiceDate)
            .Take(q.Limit)
            .Select(l => new SalesDetailRowDto(
                l.SalesInvoice.InvoiceDate,
                l.SalesInvoiceId,
                l.SalesInvoice.InvoiceNumber,
                l.SalesInvoice.CustomerId,
                l.SalesInvoice.Customer.Name,
                l.ProductId,
                l.Product.Code,
                l.Product.Name,
                l.Product.ProductBrand != null ? l.Product.ProductBrand.Name : "",
                l.Product.ProductStocks.Select(s => s.Warehouse!.Name).FirstOrDefault(),
                l.Quantity,
                l.Rate,
                l.TaxableValue > 0 ? l.TaxableValue : l.Quantity * l.Rate,
                l.SalesTaxAmount))
            .ToListAsync(ct);

        return Result<IReadOnlyList<SalesDetailRowDto>>.Success(rows);
    }
}
