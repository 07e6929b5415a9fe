namespace Lornelor.Application.Common.Interfaces;

using System.Runtime.CompilerServices;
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
    Guid? ReferenceId = null,
    string? ReferenceNumber = null,
    string? Notes = null,
    string? BatchNo = null,
    DateTime? ExpiryDate = null,
    IReadOnlyList<string>? Serials = null,
    Guid? TrackingReferenceId = null,
    DateTime? Date = null)
{
    /// <summary>
    /// The same intent under the other names parts of the product use: TransactionDate for
    /// <see cref="Date"/>, SerialNumbers/SerialList for <see cref="Serials"/>, SourceReferenceId
    /// (the document the goods came in on) for <see cref="TrackingReferenceId"/>. A project is not
    /// part of a stock movement.
    /// </summary>
    [OverloadResolutionPriority(-1)]
    public StockMovementRequest(Guid ProductId, Guid WarehouseId, StockTransactionType TransactionType,
        decimal Quantity, decimal UnitCost, DocumentReferenceType ReferenceType, Guid? ReferenceId = null,
        string? ReferenceNumber = null, string? Notes = null, string? BatchNo = null, DateTime? ExpiryDate = null,
        IReadOnlyList<string>? Serials = null, Guid? TrackingReferenceId = null, DateTime? Date = null,
        DateTime? TransactionDate = null, IReadOnlyList<string>? SerialNumbers = null,
        IReadOnlyList<string>? SerialList = null, Guid? SourceReferenceId = null, Guid? ProjectId = null)
        : this(ProductId, WarehouseId, TransactionType, Quantity, UnitCost, ReferenceType, ReferenceId,
            ReferenceNumber, Notes, BatchNo, ExpiryDate, Serials ?? SerialNumbers ?? SerialList,
            TrackingReferenceId ?? SourceReferenceId, Date ?? TransactionDate)
    {
    }
}

/// <summary>The authoritative result of one stock ledger write.</summary>
/// <param name="IssueCost">The cost the STOCK was actually relieved at, for OUTBOUND movements —
/// zero on inbound: the whole issue's cost, which callers add up. For an AverageCost issue it is the
/// quantity at <see cref="AverageCost"/> (the moving average is frozen until the next receipt). For a DeliveryNote/Consignment/Replacement issue it is the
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
[method: System.Text.Json.Serialization.JsonConstructor]
public record JournalLineRequest(
    string AccountCode,
    decimal DebitAmount,
    decimal CreditAmount = 0m,
    string? Description = null,
    Guid? CostCentreId = null)
{
    /// <summary>The same line written with Debit/Credit/Narration.</summary>
    [OverloadResolutionPriority(-1)]
    public JournalLineRequest(string AccountCode, decimal Debit = 0m, decimal Credit = 0m, string? Narration = null)
        : this(AccountCode, Debit, Credit, Narration, null)
    {
    }
}
