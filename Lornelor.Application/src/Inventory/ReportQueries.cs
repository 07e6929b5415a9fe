/*
 * Defines the row shape of a stock ledger report and turns each stock transaction type into a
 * short label for display. Each ledger row carries both the raw type and its label text, with the
 * balance after the movement and a free-text reference.
 */
namespace Lornelor.Application.Features.Inventory;

public record StockLedgerDto(
    DateTime Date,
    string ProductName,
    string WarehouseName,
    Lornelor.Domain.Enums.StockTransactionType Type,
    string TypeName,
    decimal Quantity,
    decimal UnitCost,
    decimal BalanceAfter,
    string Reference);

/// <summary>Display names for stock transaction types.</summary>
public static class StockTransactionTypeNames
{
    /// <summary>
    /// Eleven named types get fixed labels, and any other value falls back to ToString, so the
    /// result is never null. An undefined cast value comes back as its digits. The adjustment
    /// labels use a true minus sign rather than a hyphen.
    /// </summary>
    public static string Display(Lornelor.Domain.Enums.StockTransactionType type) => type switch
    {
        Lornelor.Domain.Enums.StockTransactionType.Opening          => "Opening",
        Lornelor.Domain.Enums.StockTransactionType.Purchase         => "Purchase",
        Lornelor.Domain.Enums.StockTransactionType.Sale             => "Sale",
        Lornelor.Domain.Enums.StockTransactionType.AdjustmentIn     => "Adjust +",
        Lornelor.Domain.Enums.StockTransactionType.AdjustmentOut    => "Adjust −",
        Lornelor.Domain.Enums.StockTransactionType.TransferOut      => "Transfer out",
        Lornelor.Domain.Enums.StockTransactionType.TransferIn       => "Transfer in",
        Lornelor.Domain.Enums.StockTransactionType.CustomerReturn   => "Customer return",
        Lornelor.Domain.Enums.StockTransactionType.SupplierReturn   => "Supplier return",
        Lornelor.Domain.Enums.StockTransactionType.ProductionUsed   => "Production used",
        Lornelor.Domain.Enums.StockTransactionType.ProductionIn     => "Production",
        _                        => type.ToString(),
    };
}
