/*
 * Report rows for sales by main customer and purchases by supplier or product, with totals,
 * profit, margin and average rate computed on each read.
 */
using System;

namespace Lornelor.Application.Features.Reporting;

#region Sales By Customer Group

public record SalesByCustomerGroupRowDto(
    Guid MainCustomerId,
    string Code,
    string Name,
    int Customers,
    int Invoices,
    decimal QuantitySold,
    decimal Sales,
    decimal SalesTax = 0m,
    decimal Cost = 0m)
{
    public decimal Total => Sales + SalesTax;
    public decimal GrossProfit => Sales - Cost;
    /// <summary>
    /// Zero sales give 0 rather than dividing by zero; Sales 200 and Cost 150 give 50 × 100 / 200 =
    /// 25.0.
    /// </summary>
    public decimal MarginPercent => Sales == 0 ? 0 : Math.Round(GrossProfit * 100m / Sales, 1);
}

#endregion

#region Purchases By Supplier

/// <summary>
/// Total is stored as given, not derived from NetPurchases and Tax.
/// </summary>
public record PurchasesBySupplierRowDto(
    Guid SupplierId,
    string Code,
    string Name,
    int BillCount,
    decimal NetPurchases,
    decimal Tax,
    decimal Total);

#endregion

#region Purchases By Product

public record PurchasesByProductRowDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal QuantityBought,
    decimal Purchases,
    decimal SalesTax = 0m)
{
    public decimal Total => Purchases + SalesTax;
    /// <summary>
    /// Zero quantity gives 0; 100 over 3 units gives 33.33.
    /// </summary>
    public decimal AverageRate => QuantityBought == 0 ? 0 : Math.Round(Purchases / QuantityBought, 2);
}

#endregion
