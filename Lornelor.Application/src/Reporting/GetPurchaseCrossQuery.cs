/*
 * Declares a MediatR query, filtered by optional supplier, product and dates, whose Result carries
 * a read-only list of purchase rows per item.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Reporting;

public sealed record PurchaseCrossRowDto(
    Guid Id,
    string Code,
    string Name,
    decimal Quantity,
    decimal Value,
    DateTime LastDate,
    decimal LastRate)
{
    /// <summary>
    /// Zero quantity gives 0 rather than dividing by zero; Value 100 over Quantity 3 gives 33.33.
    /// </summary>
    public decimal AverageRate =>
        Quantity == 0 ? 0 : Math.Round(Value / Quantity, 2);
}

public sealed record GetPurchaseCrossQuery(
    Guid? SupplierId,
    Guid? ProductId,
    DateTime? FromDate = null,
    DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<PurchaseCrossRowDto>>>;
