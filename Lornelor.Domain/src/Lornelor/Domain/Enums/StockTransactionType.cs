/*
 * Lists the kinds of stock movement, numbered from 0 in the order they are declared, so inserting
 * a name shifts the number of every later one.
 */
namespace Lornelor.Domain.Enums;

/// <summary>
/// The kind of a stock movement.
/// </summary>
public enum StockTransactionType
{
    Opening = 0,
    OpeningAdjustment,
    Purchase,
    PurchaseReturn,
    SupplierReturn,
    Sale,
    SalesInvoice,
    SaleReturn,
    CustomerReturn,
    Return,
    TransferIn,
    TransferOut,
    Adjustment,
    AdjustmentIn,
    AdjustmentOut,
    AdjustmentAdd,
    AdjustmentRemove,
    Production,
    ProductionIn,
    ProductionConsume,
    ProductionUsed,
    Consumption,
    In,
    Out
}
