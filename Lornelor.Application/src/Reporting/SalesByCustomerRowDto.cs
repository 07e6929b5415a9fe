/*
 * Holds one customer's sales figures for a report, where the customer id may be null.
 */
namespace Lornelor.Application.Features.Reporting;

public record SalesByCustomerRowDto(
    Guid? CustomerId, string Name, int InvoiceCount, decimal NetSales,
    decimal CostOfGoodsSold, decimal GrossProfit, decimal SalesTax = 0m)
{
    /// <summary>
    /// Adds tax to net sales, so 100 net and 8 tax give 108.
    /// </summary>
    public decimal Total => NetSales + SalesTax;
}
