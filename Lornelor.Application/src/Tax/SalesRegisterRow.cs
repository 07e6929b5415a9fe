/*
 * Holds one row of a sales register as an immutable record, with a computed total.
 */
namespace Lornelor.Application.Features.Tax;
 
public record SalesRegisterRow(
    string BuyerNtn,
    string BuyerCnic,
    string BuyerName,
    string BuyerType,
    string SaleOrigin,
    string Destination,
    string DocumentType,
    string DocumentNumber,
    DateTime DocumentDate,
    string HsCode,
    string SaleType,
    string Rate,
    string Description,
    decimal Quantity,
    string Uom,
    decimal ValueExcludingTax,
    decimal RetailValue,
    decimal SalesTax,
    decimal FurtherTax,
    string SroSchedule,
    string SroItem)
{
    /// <summary>
    /// Sums the three money fields, e.g. 1000 + 170 + 30 = 1030; Quantity and RetailValue play no
    /// part in it.
    /// </summary>
    public decimal TotalValue => ValueExcludingTax + SalesTax + FurtherTax;
}
