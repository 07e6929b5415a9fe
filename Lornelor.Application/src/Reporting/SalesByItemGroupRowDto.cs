/*
 * Holds one item group's sales row and derives the total, gross profit and margin from it.
 */
namespace Lornelor.Application.Features.Reporting;

public record SalesByItemGroupRowDto(
    string ItemGroup, int Products, decimal QuantitySold, decimal Sales, decimal SalesTax = 0m, decimal Cost = 0m)
{
    public decimal Total => Sales + SalesTax;
    public decimal GrossProfit => Sales - Cost;
    /// <summary>
    /// Zero sales gives 0 rather than dividing by zero; sales 200 and cost 150 give 25.0.
    /// </summary>
    public decimal MarginPercent => Sales == 0 ? 0 : Math.Round(GrossProfit * 100 / Sales, 1);
}
