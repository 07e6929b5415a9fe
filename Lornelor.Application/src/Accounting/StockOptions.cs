/*
 * Supplies display text for stock listings: headings for each column and grouping choice, which
 * columns hold numbers, and a marker for values that are not set. It also turns stored sale type
 * codes into readable FBR scenario names. Blank sale types give null, and codes that FbrScenarios
 * can't find come back trimmed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public static class StockOptions
{
    public const string NotSet = "(not set)";

    /// <summary>
    /// Compares after trimming and ignoring case, so " (NOT SET) " matches. Null never matches.
    /// </summary>
    public static bool IsNotSet(string? value) =>
        string.Equals(value?.Trim(), NotSet, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A column with no case here falls back to its enum name.
    /// </summary>
    public static string Heading(StockColumn c) => c switch
    {
        StockColumn.HsCode => "HS code",
        StockColumn.Uom => "UOM",
        StockColumn.Category => "Category",
        StockColumn.Brand => "Brand",
        StockColumn.ItemGroup => "Item group",
        StockColumn.FbrScenario => "FBR scenario",
        StockColumn.Barcode => "Barcode",
        StockColumn.SalePrice => "Sale price",
        StockColumn.ReorderLevel => "Reorder level",
        _ => c.ToString(),
    };

    /// <summary>
    /// Only sale price and reorder level count as numbers.
    /// </summary>
    public static bool IsNumber(StockColumn c) => c is StockColumn.SalePrice or StockColumn.ReorderLevel;

    /// <summary>
    /// A grouping with no case here gets an empty heading, unlike columns, which fall back to their
    /// enum name.
    /// </summary>
    public static string Heading(StockGroupBy g) => g switch
    {
        StockGroupBy.ItemGroup => "Item group",
        StockGroupBy.Category => "Category",
        StockGroupBy.Brand => "Brand",
        StockGroupBy.Warehouse => "Warehouse",
        StockGroupBy.FbrScenario => "FBR scenario",
        StockGroupBy.HsCode => "HS code",
        StockGroupBy.Uom => "UOM",
        StockGroupBy.Supplier => "Supplier",
        _ => ""
    };

    /// <summary>Turns the code we keep for a sale type into its written form. An unknown code stays as it is.</summary>
    public static string? ScenarioText(string? saleType) =>
        string.IsNullOrWhiteSpace(saleType)
            ? null
            : Fbr.FbrScenarios.Find(saleType.Trim())?.Display ?? saleType.Trim();
}
