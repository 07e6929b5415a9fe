using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// The single-document shape backing the Purchase Detail page. One type covers BOTH a supplier
/// bill (PurchaseInvoice) and a goods receipt (StockReceipt) — the consumer distinguishes by
/// IsGrn and reads the GRN-only fields (GrnId/GrnNumber) or the bill-only fields
/// (SupplierBillNumber/SupplierFbrInvoiceNumber/DueDate/TaxAmount/TotalAmount/PaidAmount) accordingly.
/// Fields that don't apply to a document type are null (or 0 for the non-nullable amounts).
/// </summary>
public sealed record PurchaseDocumentDetailDto(
    Guid Id,
    bool IsGrn,
    string DocumentNumber,
    DocumentStatus Status,
    Guid SupplierId,
    Guid? WarehouseId,
    DateTime Date,
    DateTime? DueDate,
    string? SupplierBillNumber,
    string? SupplierFbrInvoiceNumber,
    string? Notes,
    decimal TaxAmount,
    decimal TotalAmount,
    decimal PaidAmount,
    Guid? GrnId,
    string? GrnNumber,
    IReadOnlyList<PurchaseDocumentDetailLineDto> Lines,
    string? CantEditBecause,
    string? Tag = null,
    // Bill charges/extras; null when absent.
    PurchaseBillExtras? Extras = null)
{
    /// <summary>
    /// Editability comes only from CantEditBecause: any non-null reason makes CanEdit false, so the
    /// flag and the shown reason cannot disagree. Set a reason to block editing and leave it null
    /// to allow it.
    /// </summary>
    public bool CanEdit => CantEditBecause is null;
}
