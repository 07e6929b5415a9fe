namespace Lornelor.Application.Common.Interfaces;

using Lornelor.Domain.Enums;

/// <summary>An intent to move stock, sent by a source document to the inventory engine.</summary>
/// <param name="BatchNo">Optional. Required when the product's TrackingMethod is Batch (FEFO pool key).</param>
/// <param name="ExpiryDate">Optional batch expiry (FEFO order, near-expiry alerts).</param>
/// <param name="Serials">Optional. Required when TrackingMethod is Serial; must match Quantity.</param>
/// <param name="TrackingReferenceId">Optional. Per-source routing key (e.g. a PurchaseLine Id) that
/// keys the Batch/Serial pools so two RECEIPTS of the same product into the same warehouse keep their
/// identities distinct. NEVER part of ledger idempotency (that is <see cref="ReferenceId"/> +
/// <see cref="StockTransactionType"/>). Falls back to <see cref="ReferenceId"/> when null — correct
/// for documents with one tracked line per product per warehouse (sales, adjustments, transfers).</param>
/// <param name="Date">Optional. The document date, used as the ledger entry's value date so period
/// reports (Inventory Movement, Sales Summary) attribute the movement to the date the document was
/// posted rather than when the engine happened to run (a backdated posting matters). The running
/// BALANCE always follows transaction ORDER, never these dates — see DomainException
/// InventoryBackdatedEntry. Null means "now", for system movements without a business date.</param>
public record StockMovementRequest(
    Guid ProductId,
    Guid WarehouseId,
    StockTransactionType TransactionType,
    decimal Quantity,
    decimal UnitCost,
    DocumentReferenceType ReferenceType,
    Guid? ReferenceId,
    string? ReferenceNumber,
    string? Notes,
    string? BatchNo = null,
    DateTime? ExpiryDate = null,
    IReadOnlyList<string>? Serials = null,
    Guid? TrackingReferenceId = null,
    DateTime? Date = null);

/// <summary>The authoritative result of one stock ledger write.</summary>
/// <param name="IssueCost">The cost the STOCK was actually relieved at, for OUTBOUND movements —
/// zero on inbound. For an AverageCost issue this equals <see cref="AverageCost"/> (the moving average
/// is frozen until the next receipt). For a DeliveryNote/Consignment/Replacement issue it is the
/// consignment's own batch cost, which a standards-driven document prices the earned revenue at.</param>
public record StockMovementResult(
    Guid LedgerEntryId,
    decimal BalanceAfter,
    decimal AverageCost,
    decimal IssueCost = 0m);

/// <summary>
/// A product's stock position in one warehouse, keyed by ProductId and WarehouseId, with the
/// quantity and the average cost it carries there. Being a record, two snapshots compare equal only
/// when all five values match, so the same product and warehouse with a different WarehouseName,
/// Quantity or AverageCost counts as a different snapshot.
/// </summary>
public record ProductStockSnapshot(
    Guid ProductId,
    Guid WarehouseId,
    string WarehouseName,
    decimal Quantity,
    decimal AverageCost);

/// <summary>One line of an intent to post a journal entry to the GL.</summary>
public record JournalLineRequest(
    string AccountCode,
    decimal DebitAmount,
    decimal CreditAmount,
    string? Description = null,
    Guid? CostCentreId = null);
