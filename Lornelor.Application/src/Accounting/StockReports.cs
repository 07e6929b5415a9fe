/*
 * Option enums that a stock report request combines: which extra columns appear, how rows are
 * grouped, whether quantity, value or both are shown, and filters by stock status and active flag.
 */
using Lornelor.Domain.Entities;
using System.Linq.Expressions;

namespace Lornelor.Application.Features.Accounting;

public enum StockColumn
{
    Category,
    HsCode,
    Uom,
    Brand,
    ItemGroup,
    FbrScenario,
    Barcode,
    SalePrice,
    ReorderLevel,
}

public enum StockGroupBy
{
    None,
    ItemGroup,
    Category,
    Brand,
    Warehouse,
    FbrScenario,
    HsCode,
    Uom,
    Supplier,
}

public enum StockShow
{
    Quantity,
    QuantityAndValue,
    Value,
}

public enum StockStatus
{
    Any,
    InStock,
    Zero,
    Negative,
    AtOrBelowReorder,
}

public enum StockActive
{
    All,
    Active,
    Inactive,
}
