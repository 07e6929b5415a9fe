/*
 * Builds a supplier-quotation comparison for the caller's company. It loads open supplier
 * quotations, narrowed to those sourced from one requisition when an id is given, and derives the
 * wanted products and quantities. It then returns one row per product listing every quotation's
 * offer, cheapest with-tax rate first, and one total per quotation. The best product offer is the
 * cheapest unexpired one with a positive rate. The best quotation is the cheapest that quotes
 * every wanted product with a positive total.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>One product requested on the requisition, with every quotation's offer for it.</summary>
public record QuoteCompareRow(Guid ProductId, string Code, string Name, decimal Requested,
    IReadOnlyList<QuoteOffer> Offers);

public record QuoteOffer(Guid QuotationId, string Number, string Supplier, decimal Rate,
    decimal TaxPercent, DateTime? Validity, bool Expired, bool IsBest)
{
    /// <summary>
    /// Example: Rate 100 with TaxPercent 18 gives 100 × 1.18 = 118.
    /// </summary>
    public decimal RateWithTax => Rate * (1m + TaxPercent / 100m);
}

/// <summary>One quotation scored for the whole requisition — only the products it quoted.</summary>
public record QuoteTotal(Guid QuotationId, string Number, string Supplier, decimal Total,
    int Items, bool IsBest);

public record QuoteComparisonDto(IReadOnlyList<QuoteCompareRow> Rows,
    IReadOnlyList<QuoteTotal> Totals)
{
    public static QuoteComparisonDto Empty { get; } =
        new(Array.Empty<QuoteCompareRow>(), Array.Empty<QuoteTotal>());
}

/// <summary>Comparison grid for a requisition: every product asked for, with each vendor's rate.</summary>
public record GetQuotationComparisonQuery(Guid? RequisitionId)
    : IRequest<Result<QuoteComparisonDto>>;

public sealed class GetQuotationComparisonQueryHandler
    : IRequestHandler<GetQuotationComparisonQuery, Result<QuoteComparisonDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetQuotationComparisonQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<QuoteComparisonDto>> Handle(
        GetQuotationComparisonQuery request, CancellationToken ct)
    {
        // Without a company id, the handler returns the missing-company failure before touching
        // the database.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<QuoteComparisonDto>();

        // Only the date part is kept, and an offer expires when its due date is strictly before
        // today, so one due today still counts as usable.
        var today = _clock.LocalNow.Date;

        var quotesQuery = _db.OrderDocuments
            .AsNoTracking()
            .Include(o => o.Lines)
            .Where(o => o.CompanyId == companyId
                && o.Kind == OrderKind.SupplierQuotation
                && o.Status == OrderStatus.Open);

        // No RequisitionId → compare every active quotation, with no requisition baseline.
        OrderDocument? requisition = null;
        if (request.RequisitionId is { } rid)
        {
            var rq = _db.OrderDocuments
                .AsNoTracking()
                .Include(o => o.Lines)
                .Where(o => o.Id == rid && o.CompanyId == companyId);
            // An id that matches no document of this company yields a failure rather than an empty
            // grid.
            requisition = await rq.FirstOrDefaultAsync(ct);
            if (requisition is null)
                return Result.Failure<QuoteComparisonDto>("Requisition not found.");

            // Only quotations whose SourceId points at this requisition are compared.
            quotesQuery = quotesQuery.Where(o => o.SourceId == rid);
        }

        // Every product asked for: the requisition's own lines, or whatever the quotations quote.
        var quotes = await quotesQuery.ToListAsync(ct);
        // With a requisition, quantities are summed per product, so lines of 5 and 3 give 8.
        // Without one, the largest quantity any quotation quoted is used, so 10 and 4 give 10. No
        // requisition and no quotations gives an empty map and no rows.
        var wanted =
            requisition?.Lines.GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity))
            ?? quotes.SelectMany(q => q.Lines).GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Max(l => l.Quantity));
        // The first line seen per product supplies its code and name, with quotation lines coming
        // before requisition lines.
        var codes = (quotes.SelectMany(q => q.Lines)
                .Concat(requisition?.Lines ?? Enumerable.Empty<OrderDocumentLine>()))
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (Code: g.First().ProductCode, Name: g.First().ProductName));

        var rows = new List<QuoteCompareRow>();

        foreach (var (productId, requested) in wanted)
        {
            // A quotation with two lines for the same product contributes two offers sharing one
            // QuotationId.
            var candidates = quotes
                .SelectMany(q => q.Lines
                    .Where(l => l.ProductId == productId)
                    .Select(l => (Doc: q, Line: l)))
                .Select(x => new QuoteOffer(
                    x.Doc.Id, x.Doc.Number, x.Doc.PartyName, x.Line.Rate, x.Line.TaxPercent,
                    x.Doc.DueDate, x.Doc.DueDate is { } d && d.Date < today, IsBest: false))
                .ToList();

            // Best = lowest with-tax rate among the offers still usable.
            var best = candidates
                .Where(o => !o.Expired && o.Rate > 0m)
                .OrderBy(o => o.RateWithTax)
                .FirstOrDefault();

            // The flag is matched by QuotationId, so every offer from the winning quotation for
            // this product is marked.
            candidates = candidates
                .Select(o => o with { IsBest = best is not null && o.QuotationId == best.QuotationId })
                .OrderBy(o => o.RateWithTax)
                .ToList();

            // A product with no label leaves the default tuple, whose null Code and Name become
            // empty strings.
            codes.TryGetValue(productId, out var label);
            rows.Add(new QuoteCompareRow(productId, label.Code ?? "", label.Name ?? "",
                requested, candidates));
        }

        var totals = quotes
            .Select(q =>
            {
                // Only the products the requisition asks for: a quotation can carry
                // unrelated goods, and those must not push a vendor's total up.
                var own = q.Lines
                    .Where(l => wanted.ContainsKey(l.ProductId))
                    .Sum(l => wanted[l.ProductId] * l.Rate * (1m + l.TaxPercent / 100m));
                // Items counts lines on wanted products, and the total is rounded to two decimals
                // only after summing.
                return new QuoteTotal(q.Id, q.Number, q.PartyName, Math.Round(own, 2),
                    q.Lines.Count(l => wanted.ContainsKey(l.ProductId)), false);
            })
            .ToList();

        // A quotation qualifies only if its Items equals the wanted product count. With 3 products
        // wanted, a quotation covering 2 cannot be best however cheap it is.
        var full = totals
            .Where(t => t.Items == wanted.Count && t.Total > 0m)
            .OrderBy(t => t.Total)
            .FirstOrDefault();
        totals = totals.Select(t => t with { IsBest = full != null && t.QuotationId == full.QuotationId })
            .OrderBy(t => t.Total)
            .ToList();

        // Rows are ordered by product name, and totals by ascending total.
        return Result.Success(new QuoteComparisonDto(
            rows.OrderBy(r => r.Name).ToList(), totals));
    }
}
