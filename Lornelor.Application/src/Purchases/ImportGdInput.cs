namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Gümrük (customs) entry input.
/// All optional fields default to null — the wizard decides
/// which to expose based on role / scenario.
/// </summary>
public sealed record ImportGdInput(
    string GdNumber,
    DateTime GdDate,
    Guid SupplierId,
    string Currency,
    decimal ExchangeRate,
    IReadOnlyList<ImportGdLineInput> Lines,
    string? DutiesPaidFromAccountCode = null,

    // ---------- customs levies + extra charges ----------
    IReadOnlyList<ImportGdLevyInput>? GdLevies = null,
    IReadOnlyList<ImportGdChargeInput>? Charges = null,

    // ---------- warehouse + letter of credit + delivery terms ----------
    Guid? WarehouseId = null,
    Guid? LetterOfCreditId = null,
    string? DeliveryTerms = null,                             // EXW/FCA/FOB/CIF/DAP/DDP/etc.

    // ---------- shipping document identifiers ----------
    string? IgmNumber = null,
    string? IndexNumber = null,
    string? BlAwbNumber = null,                               // bill of lading / air waybill
    DateTime? BlAwbDate = null,
    string? VesselFlight = null,                              // vessel name + voyage, or flight number
    string? PortOfShipment = null,
    string? CustomsOffice = null,
    string? ClearingAgent = null,

    string? CprNumber = null,
    DateTime? CprDate = null,
    string? FinancialInstrumentNumber = null,

    // ---------- supplier invoice ----------
    string? SupplierInvoiceNumber = null,
    DateTime? SupplierInvoiceDate = null,

    // ---------- free-text customs remarks ----------
    string? CustomsRemarks = null,

    string? Notes = null);
