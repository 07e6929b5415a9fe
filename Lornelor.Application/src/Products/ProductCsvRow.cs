namespace Lornelor.Application.Features.Products;

/// <summary>
/// Parsed representation of one row of the products CSV template.
/// Flag fields distinguish "column missing" from "cell empty".
/// </summary>
public sealed record ProductCsvRow(
    int RowNumber,
    string Code,
    string Name,
    string? Barcode, bool HasBarcode,
    string? Description, bool HasDescription,
    decimal? CostPrice, bool HasCostPrice,
    decimal? SalePrice, bool HasSalePrice,
    string? HsCode, bool HasHsCode,
    string? TaxRate, bool HasTaxRate,
    string? UnitOfMeasure, bool HasUnitOfMeasure,
    string? FbrScenarioId, bool HasFbrScenario,
    decimal? MinStock, bool HasMinStock,
    decimal? ReorderLevel, bool HasReorderLevel,
    bool? IsActive, bool HasActive);
