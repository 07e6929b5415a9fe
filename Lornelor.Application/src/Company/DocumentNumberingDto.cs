namespace Lornelor.Application.Features.Company;

/// <summary>How both number series are written.</summary>
public record DocumentNumberingDto(
    string InvoicePrefix,
    int InvoiceDigits,
    int InvoiceNext,
    string InvoiceSuffix,
    bool InvoiceAutoNumber,
    string? LastInvoiceNumber,
    string PurchasePrefix,
    int PurchaseDigits,
    int PurchaseNext,
    string PurchaseSuffix,
    bool PurchaseAutoNumber,
    string? LastPurchaseNumber);
