namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// One brand's share of stock; entries without a brand group under the empty id.
/// </summary>
public sealed record StockByBrandRowDto(
    /// <summary>Brand the entries belong to; <see cref="Guid.Empty"/> when they carry none.</summary>
    Guid BrandId,

    /// <summary>Brand name; &quot;(No brand)&quot; for entries without one.</summary>
    string Brand,

    /// <summary>Distinct products of this brand that hold stock.</summary>
    int Items,

    /// <summary>Stock pieces of the brand.</summary>
    decimal Quantity,

    /// <summary>Total cost of that stock.</summary>
    decimal Value);
