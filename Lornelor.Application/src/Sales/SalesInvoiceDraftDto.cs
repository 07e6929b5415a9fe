/*
 * Holds a sales invoice draft as an immutable record, with header fields, optional customer and
 * warehouse, each tax amount beside its percentage, flags and lines.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The last three parameters have defaults, so callers may omit them; Recurring and Extras then
/// read null and IsFbrPosted false.
/// </summary>
public sealed record SalesInvoiceDraftDto(
    Guid Id,
    string InvoiceNumber,
    DocumentStatus Status,
    Guid? CustomerId,
    string CustomerName,
    Guid? WarehouseId,
    DateTime InvoiceDate,
    DateTime? DueDate,
    decimal TotalAmount,
    decimal SalesTaxAmount,
    decimal FurtherTaxAmount,
    decimal FedPayableAmount,
    decimal AdvanceTaxAmount,
    decimal DiscountAmount,
    decimal SalesTaxPercent,
    decimal FurtherTaxPercent,
    decimal FedPercent,
    decimal AdvanceTaxPercent,
    decimal DiscountPercent,
    bool PostToFbr,
    string? Description,
    bool IsQuickInvoice,
    InvoicePaymentMode? PaymentMode,
    IReadOnlyList<SalesInvoiceDraftLineDto> Lines,
    RecurringInvoiceSettingsDto? Recurring = null,
    SalesInvoiceExtrasInput? Extras = null,
    bool IsFbrPosted = false);
