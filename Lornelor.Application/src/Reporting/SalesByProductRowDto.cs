/*
 * Holds one product's sales row and derives the total, gross profit and rounded margin.
 */
namespace Lornelor.Application.Features.Reporting;

public record SalesByProductRowDto(
    Guid ProductId, string ProductCode, string ProductName, decimal QuantitySold, decimal Sales, decimal SalesTax = 0m, decimal Cost = 0m)
{
    public decimal Total => Sales + SalesTax;
    /// <summary>
    /// Cost defaults to 0, so leaving it out makes profit equal sales.
    /// </summary>
    public decimal GrossProfit => Sales - Cost;
    /// <summary>
    /// Rounds to one decimal place, so sales 300 and cost 200 give 33.3.
    /// </summary>
    public decimal MarginPercent => Sales == 0 ? 0 : Math.Round(GrossProfit * 100 / Sales, 1);
}
