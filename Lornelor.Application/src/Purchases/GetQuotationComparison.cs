/*
 * Data shapes for a MediatR query that compares supplier quotations, optionally filtered by a
 * requisition id: one row per product holding each quotation's offer, plus a total per quotation.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Purchases;

public sealed record QuoteOffer(
    Guid QuotationId,
    string Number,
    string Supplier,
    decimal Rate,
    decimal TaxPercent,
    DateTime? ValidUntil,
    bool Expired,
    bool IsBest)
{
    /// <summary>
    /// Adds the tax percentage onto the rate, then rounds to two decimals with the default banker's
    /// rounding. For example, Rate 10 with TaxPercent 18 gives 10 × 1.18 = 11.80.
    /// </summary>
    public decimal RateWithTax => Math.Round(Rate * (1m + TaxPercent / 100m), 2);
}

public sealed record QuoteCompareRow(
    Guid ProductId,
    string Code,
    string Name,
    decimal Quantity,
    IReadOnlyList<QuoteOffer> Offers);

public sealed record QuoteTotal(Guid QuotationId, string Number, string Supplier, decimal Total, int Items, bool IsBest);

public sealed record QuoteComparisonDto(IReadOnlyList<QuoteCompareRow> Rows, IReadOnlyList<QuoteTotal> Totals);

public sealed record GetQuotationComparisonQuery(Guid? RequisitionId) : IRequest<Result<QuoteComparisonDto>>;
