namespace Lornelor.Application.Features.Products;

/// <summary>
/// A product as shown in lists. Stock totals are included where they are needed,
/// so the list does not have to call the stock endpoint once per row.
/// </summary>
public record ProductDto(
    Guid Id,
    string Code,
    string? Barcode,
    string Name,
    string? Description,
    Guid? CategoryId,
    Guid? BrandId,
    Guid? UnitId,
    decimal CostPrice,
    decimal SalePrice,
    string? ImagePath,
    decimal MinStock,
    decimal ReorderLevel,
    bool IsActive,
    decimal TotalStock,
    string? HsCode,
    string? TaxRate,
    string? UnitOfMeasure,
    string? SaleType,
    bool HasStockRecord = false,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    decimal RetailPrice = 0m,
    bool IsService = false,
    string? SecondUnit = null,
    decimal SecondUnitFactor = 0m,
    string? ItemGroup = null,
    string? EditStamp = null
)
{
    /// <summary>Code and name, for a line that needs to say what the line is — a highlighted
    /// search row, an autocomplete suggestion.</summary>
    public string PickerLabel => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    /// <summary>
    /// Members from here on sit outside the positional parameters, so only an object initializer or
    /// a `with` expression sets them. Left unset they stay 0, false or null, yet record equality
    /// still compares them.
    /// </summary>
    public decimal MinSalePrice { get; init; }
    public bool AwaitingApproval { get; init; }
    public string? Alias { get; init; }
    /// <summary>
    /// A blank or whitespace-only PrintName counts as unset, so NameOnInvoice falls back to Name.
    /// </summary>
    public string? PrintName { get; init; }
    public Guid? DefaultSupplierId { get; init; }
    public string? SalesAccountCode { get; init; }
    public string? PurchaseAccountCode { get; init; }
    public Guid? ParentProductId { get; init; }
    /// <summary>
    /// Blank values are dropped from VariantText: "M" and "Red" give "M · Red", only "M" gives "M",
    /// and neither gives an empty string.
    /// </summary>
    public string? VariantSize { get; init; }
    public string? VariantColour { get; init; }

    /// <summary>Carries "Size · Colour" for a picker line — a variant's name alone does not say
    /// which variant was picked.</summary>
    public string VariantText => string.Join(" · ",
        new[] { VariantSize, VariantColour }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>The name printed on an invoice, falling back to the catalogue name.</summary>
    public string NameOnInvoice => string.IsNullOrWhiteSpace(PrintName) ? Name : PrintName;
    /// <summary>
    /// Like the block above, these stay false, 0 or null unless an initializer sets them.
    /// </summary>
    public bool IsBlocked { get; init; }
    public bool TracksBatches { get; init; }
    public decimal FedPerUnit { get; init; }
    public string? FedDescription { get; init; }
    public string? CategoryName { get; init; }
    public string? BrandName { get; init; }

    public bool TracksSerials { get; init; }

    /// <summary>What a product's FBR sale type means in words. Service products do not
    /// take an FBR scenario at all; they answer for themselves here. A code found nowhere in
    /// FbrScenarios echoes back rather than blanking.
    /// </summary>
    public string FbrScenarioDisplay =>
        IsService ? "Service: not sent to FBR"
        : string.IsNullOrWhiteSpace(SaleType) ? "FBR scenario not set"
        : Lornelor.Application.Features.Fbr.FbrScenarios.Find(SaleType)?.Display ?? SaleType;
}
