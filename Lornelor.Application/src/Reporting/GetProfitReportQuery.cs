using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Example: Sales 1000, Returns 200, Cost 600 and Quantity 40 give NetSales 800, Profit 200,
/// MarginPercent 25.0 and AverageRate 20.00. Math.Round rounds midpoints to the even digit.
/// </summary>
public sealed record ProfitRowDto(
    Guid? Id,
    string? Code,
    string? Name,
    decimal Quantity,
    decimal Sales,
    decimal Returns,
    decimal? Cost,
    DateTime? LastDate)
{
    /// <summary>Net sales = gross sales - returns.</summary>
    public decimal NetSales => Sales - Returns;

    /// <summary>Profit = net sales - cost. Null if no cost reference (price list / purchase cost) exists.</summary>
    public decimal? Profit => Cost is null ? null : NetSales - Cost.Value;

    /// <summary>Margin percentage. Null with no cost or with no net sales (zero division guard).</summary>
    public decimal? MarginPercent =>
        Profit is null || NetSales == 0 ? null : Math.Round(Profit.Value * 100m / NetSales, 1);

    /// <summary>Average selling unit price = net sales / quantity. 0 with no quantity (zero division guard).</summary>
    public decimal AverageRate => Quantity == 0 ? 0 : Math.Round(NetSales / Quantity, 2);
}

/// <summary>
/// Every filter after View is optional and defaults to null.
/// </summary>
public sealed record GetProfitReportQuery(
    ProfitView View,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? CustomerId = null,
    Guid? ProductId = null)
    : IRequest<Result<IReadOnlyList<ProfitRowDto>>>;
