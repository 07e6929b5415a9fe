/*
 * Defines a MediatR query and the records that make up its Result: customer, product and unit name
 * lists, with per-product and per-customer detail and FBR fields attached by object initializers.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Import;

public sealed record ImportPickLists(
    IReadOnlyList<string> Customers,
    IReadOnlyList<string> Products,
    IReadOnlyList<string> Units)
{
    public bool FbrOn { get; init; }
    public DateTime? CheckedWithFbrOn { get; init; }
    /// <summary>
    /// The positional constructor does not set this or CustomerInfo, so each stays null unless an
    /// initializer assigns it.
    /// </summary>
    public IReadOnlyList<ImportProductInfo> ProductInfo { get; init; }
    public IReadOnlyList<ImportCustomerInfo> CustomerInfo { get; init; }
}

public sealed record ImportProductInfo(
    string Name,
    string HsCode,
    string SaleType,
    decimal TaxPercent,
    decimal SalePrice,
    bool ThirdSchedule,
    decimal RetailPrice,
    string? FbrUnit = null,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null);

public sealed record ImportCustomerInfo(
    string Name,
    string Registration,
    decimal FurtherTaxPercent,
    decimal AdvanceTaxPercent,
    string AdvanceTaxSection,
    string IncomeTaxAtl,
    string? NtnCnic = null,
    string? Province = null,
    string SalesTaxAtl = "Unknown");

/// <summary>
/// CheckWithFbr defaults to false when the query is created without arguments.
/// </summary>
public record GetImportPickListsQuery(bool CheckWithFbr = false) : IRequest<Result<ImportPickLists>>;
