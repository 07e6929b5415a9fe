/*
 * Immutable data for one rendered invoice document: identity and status, company and party, line
 * items, and each tax and charge amount with its matching percentage. Most trailing parameters
 * default to zero, null or true, so callers pass only what applies.
 */
using Lornelor.Application.Features.Sales;

namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// BalanceDue is clamped at zero, so overpayment never shows as a negative balance: TotalAmount 100
/// with AmountPaid 120 gives 0, not -20.
/// </summary>
public record InvoiceDocumentDto(
    InvoiceDocumentKind Kind,
    string DocumentNumber,
    DateTime DocumentDate,
    string Status,
    string PaymentStatus,
    InvoiceCompanyDocumentDto Company,
    InvoicePartyDocumentDto Party,
    IReadOnlyList<InvoiceLineDocumentDto> Lines,
    decimal SubTotal,
    decimal TaxAmount,
    decimal FurtherTaxAmount,
    decimal FedPayableAmount,
    decimal AdvanceTaxAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    string? Notes,
    string? FbrReference,
    DateTime? DueDate = null,
    decimal SalesTaxPercent = 0m,
    decimal FurtherTaxPercent = 0m,
    decimal FedPercent = 0m,
    decimal AdvanceTaxPercent = 0m,
    decimal DiscountPercent = 0m,
    InvoiceSaleDetailsDto? SaleDetails = null,
    bool TaxesApplied = true,
    string? Heading = null,
    string? PartyLabel = null,
    decimal AmountPaid = 0m,
    string? DeliverTo = null,
    decimal DeliveryCharges = 0m,
    Guid? PartyId = null,
    IReadOnlyList<InvoiceChargeInput>? ExtraCharges = null,
    IReadOnlyList<InvoiceFieldValue>? CustomFields = null,
    decimal RoundOff = 0m)
{
    /// <summary>Balance remaining to be paid (total minus amount already received).</summary>
    public decimal BalanceDue => Math.Max(0m, TotalAmount - AmountPaid);
}
