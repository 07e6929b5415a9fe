using System;
using System.Collections.Generic;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A goods declaration. Its line items carry the goods into stock, its levies
/// feed Sales Tax and Income Tax, and its charges are owed to whoever the
/// charge names.
/// </summary>
public sealed class ImportGd : BaseEntity
{
    /// <summary>
    /// The three lists only grow: ReplaceDetails flags old rows as deleted and appends the new
    /// ones, so each list holds superseded rows alongside current ones.
    /// </summary>
    private readonly List<ImportGdLine> _lines = [];
    private readonly List<ImportGdLevy> _levies = [];
    private readonly List<ImportGdCharge> _charges = [];

    private ImportGd() { }

    public ImportGd(Guid companyId, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
        // A new GD starts Confirmed; Cancel is the only status change this class makes.
        Status = ImportGdStatus.Confirmed;
    }

    public Guid CompanyId { get; private set; }

    public string GdNumber { get; private set; } = string.Empty;
    public DateTime GdDate { get; private set; }
    public ImportGdKind Kind { get; private set; }

    /// <summary>the GD this one belongs under, where there is one</summary>
    public Guid? ParentGdId { get; private set; }

    public ImportGdStatus Status { get; private set; }

    public Guid SupplierId { get; private set; }
    public Guid? LetterOfCreditId { get; private set; }
    public Guid? WarehouseId { get; private set; }

    /// <summary>the Currency's code, e.g. "USD"</summary>
    public string Currency { get; private set; } = "USD";

    public decimal ExchangeRate { get; private set; }

    /// <summary>FOB, CIF, C&amp;F — free text, never validated against Incoterms.</summary>
    public string? DeliveryTerms { get; private set; }

    /// <summary>
    /// The COA account the customs duties are charged to. Stored as a column
    /// rather than recomputed.
    /// </summary>
    public string DutiesPaidFromAccountCode { get; private set; } = string.Empty;

    // ---- shipment ----

    public string? IgmNumber { get; private set; }
    public string? IndexNumber { get; private set; }
    public string? BlAwbNumber { get; private set; }
    public DateTime? BlAwbDate { get; private set; }
    public string? VesselFlight { get; private set; }
    public string? PortOfShipment { get; private set; }
    public string? CustomsOffice { get; private set; }
    public string? ClearingAgent { get; private set; }
    public string? CprNumber { get; private set; }
    public DateTime? CprDate { get; private set; }
    public string? FinancialInstrumentNumber { get; private set; }
    public string? SupplierInvoiceNumber { get; private set; }
    public DateTime? SupplierInvoiceDate { get; private set; }
    public string? CustomsRemarks { get; private set; }
    public string? Notes { get; private set; }

    // ---- Sales Tax reading of the GD ----

    public string? ImporterType { get; private set; }

    // ---- stored value totals — set by SetTotals, never typed on the GD ----

    public decimal DeclaredForeign { get; private set; }
    public decimal DeclaredRupees { get; private set; }
    public decimal AssessedRupees { get; private set; }
    public decimal StockDuties { get; private set; }
    public decimal InputSalesTax { get; private set; }
    public decimal AdvanceIncomeTax { get; private set; }
    public decimal ChargesTotal { get; private set; }

    /// <summary>Paid to customs by now against this GD.</summary>
    public decimal PaidToCustoms { get; private set; }

    public string? CancelReason { get; private set; }

    public IReadOnlyList<ImportGdLine> Lines => _lines;
    public IReadOnlyList<ImportGdLevy> Levies => _levies;
    public IReadOnlyList<ImportGdCharge> Charges => _charges;

    public void SetHeader(
        string gdNumber, DateTime gdDate, ImportGdKind kind, Guid supplierId,
        Guid? letterOfCreditId, Guid? warehouseId,
        string currency, decimal exchangeRate, string? deliveryTerms,
        string dutiesPaidFrom, string modifiedBy)
    {
        // GdNumber and dutiesPaidFrom must not be null, or Trim throws.
        GdNumber = gdNumber.Trim();
        // Only the day is kept: a GD dated 14:30 on a day is stored as midnight of that day.
        GdDate = gdDate.Date;
        Kind = kind;
        SupplierId = supplierId;
        LetterOfCreditId = letterOfCreditId;
        WarehouseId = warehouseId;
        // Blank currency falls back to "USD"; anything else is trimmed and upper-cased, so " eur"
        // is stored as "EUR".
        Currency = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim().ToUpperInvariant();
        ExchangeRate = exchangeRate;
        // Blank optional text is stored as null, so empty and missing read the same.
        DeliveryTerms = Clean(deliveryTerms);
        DutiesPaidFromAccountCode = dutiesPaidFrom.Trim();
        Touch(modifiedBy);
    }

    public void SetShipment(
        string? igm, string? index, string? blAwb, DateTime? blAwbDate,
        string? vesselFlight, string? portOfShipment, string? customsOffice, string? clearingAgent,
        string? cprNumber, DateTime? cprDate, string? financialInstrument,
        string? supplierInvoiceNumber, DateTime? supplierInvoiceDate,
        string? customsRemarks, string? notes, string? importerType, string modifiedBy)
    {
        IgmNumber = Clean(igm);
        IndexNumber = Clean(index);
        BlAwbNumber = Clean(blAwb);
        BlAwbDate = blAwbDate?.Date;
        VesselFlight = Clean(vesselFlight);
        PortOfShipment = Clean(portOfShipment);
        CustomsOffice = Clean(customsOffice);
        ClearingAgent = Clean(clearingAgent);
        CprNumber = Clean(cprNumber);
        CprDate = cprDate?.Date;
        FinancialInstrumentNumber = Clean(financialInstrument);
        SupplierInvoiceNumber = Clean(supplierInvoiceNumber);
        SupplierInvoiceDate = supplierInvoiceDate?.Date;
        CustomsRemarks = Clean(customsRemarks);
        Notes = Clean(notes);
        ImporterType = Clean(importerType);
        Touch(modifiedBy);
    }

    /// <summary>
    /// Replaces the lines, levies and charges wholesale — a GD is edited as one
    /// document, so old detail is marked deleted rather than merged with new.
    /// </summary>
    public void ReplaceDetails(
        IEnumerable<ImportGdLine> lines,
        IEnumerable<ImportGdLevy> levies,
        IEnumerable<ImportGdCharge> charges,
        string modifiedBy)
    {
        // Old rows are flagged, not removed, so Lines, Levies and Charges also return rows with
        // IsDeleted set, and readers must skip them. Empty sequences leave the GD with no current
        // detail.
        foreach (ImportGdLine old in _lines) old.IsDeleted = true;
        foreach (ImportGdLevy old in _levies) old.IsDeleted = true;
        foreach (ImportGdCharge old in _charges) old.IsDeleted = true;

        // Flagging runs before appending; the other way round, the new rows would be flagged
        // deleted too.
        _lines.AddRange(lines);
        _levies.AddRange(levies);
        _charges.AddRange(charges);
        Touch(modifiedBy);
    }

    /// <summary>
    /// The computed figures, stored on the GD.
    /// </summary>
    public void SetTotals(
        decimal declaredForeign, decimal declaredRupees, decimal assessedRupees,
        decimal stockDuties, decimal inputSalesTax, decimal advanceIncomeTax,
        decimal chargesTotal, decimal paidToCustoms, string modifiedBy)
    {
        // The figures are stored as handed in; nothing here recomputes them or checks them against
        // the lines, levies or charges.
        DeclaredForeign = declaredForeign;
        DeclaredRupees = declaredRupees;
        AssessedRupees = assessedRupees;
        StockDuties = stockDuties;
        InputSalesTax = inputSalesTax;
        AdvanceIncomeTax = advanceIncomeTax;
        ChargesTotal = chargesTotal;
        PaidToCustoms = paidToCustoms;
        Touch(modifiedBy);
    }

    /// <summary>
    /// Links a saved purchase bill back onto the GD.
    /// </summary>
    public void LinkBill(Guid purchaseInvoiceId, string modifiedBy)
    {
        PurchaseInvoiceId = purchaseInvoiceId;
        Touch(modifiedBy);
    }

    public void Cancel(string? reason, string modifiedBy)
    {
        // Lines, levies and totals stay as they were; only the status and reason change. A blank
        // reason is stored as null.
        Status = ImportGdStatus.Cancelled;
        CancelReason = Clean(reason);
        Touch(modifiedBy);
    }

    /// <summary>
    /// The purchase bill linked to this GD — distinct from <see cref="ParentGdId"/>.
    /// </summary>
    public Guid? PurchaseInvoiceId { get; private set; }

    /// <summary>
    /// Every mutator on the GD ends here, so ModifiedOn is always UTC and always moves with
    /// ModifiedBy.
    /// </summary>
    private void Touch(string modifiedBy)
    {
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
