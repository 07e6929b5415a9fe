using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// One row of the Sales-by-Brand report (Reports → Department Reports):
/// Items count, Quantity Sold, Sales (line totals), Sales Tax, Total (derived)
/// and Cost, grouped per brand.
/// </summary>
public sealed record SalesByBrandRowDto(
    Guid BrandId, string Brand, int Items,
    decimal QuantitySold, decimal Sales, decimal SalesTax, decimal Cost)
{
    /// <summary>
    /// Sales holds line totals without tax, and Total adds the tax back.
    /// </summary>
    public decimal Total       => Sales + SalesTax;
    public decimal GrossProfit => Sales - Cost;
    /// <summary>
    /// Zero Sales gives 0 instead of dividing by zero. E.g. Sales 200 and Cost 150 give 25.0.
    /// </summary>
    public decimal MarginPercent => Sales != 0 ? Math.Round(GrossProfit * 100m / Sales, 1) : 0m;
}

public record GetSalesByBrandQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<SalesByBrandRowDto>>>;
