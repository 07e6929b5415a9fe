/*
 * Holds one goods line of a GD exactly as the caller builds it: text fields are trimmed, dates
 * lose their time of day, and every quantity and money figure is stored as passed, with nothing
 * worked out here. The four costing figures stay zero until SetCosting fills them, so reading
 * LandedCost or UnitCost before that gives 0. ImportGd.ReplaceDetails adds new lines and marks the
 * old ones deleted, so one GD may hold deleted and live lines with the same LineNumber.
 */
using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// One goods line of a GD. Quantity and batch are what its receipt puts into
/// stock.
/// </summary>
public sealed class ImportGdLine : BaseEntity
{
    private ImportGdLine() { }

    public ImportGdLine(
        Guid importGdId, int lineNumber, Guid productId, string? hsCode, string? description,
        decimal quantity, string? unit, decimal? weightKg,
        decimal declaredUnitPriceForeign, decimal declaredForeign, decimal declaredRupees,
        decimal? assessedUnitPriceForeign, decimal assessedRupees,
        string? sroText, string? batchNo, DateTime? mfgDate, DateTime? expiryDate,
        string deviceId, string createdBy)
    {
        ImportGdId = importGdId;
        LineNumber = lineNumber;
        ProductId = productId;
        // Blank or whitespace-only text is kept as null rather than as an empty string, so "  "
        // and null both store null; Description, Unit, SroText and BatchNo follow the same rule.
        HsCode = string.IsNullOrWhiteSpace(hsCode) ? null : hsCode.Trim();
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        Quantity = quantity;
        Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
        WeightKg = weightKg;
        // The declared totals are not checked against the unit price or quantity: a line of
        // quantity 10 at 2.50 keeps whatever DeclaredForeign the caller passes, not necessarily
        // 25.
        DeclaredUnitPriceForeign = declaredUnitPriceForeign;
        DeclaredForeign = declaredForeign;
        DeclaredRupees = declaredRupees;
        AssessedUnitPriceForeign = assessedUnitPriceForeign;
        AssessedRupees = assessedRupees;
        SroText = string.IsNullOrWhiteSpace(sroText) ? null : sroText.Trim();
        BatchNo = string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim();
        // Only the date part is kept, so 5 March at 14:30 becomes 5 March at midnight; a null date
        // stays null.
        MfgDate = mfgDate?.Date;
        ExpiryDate = expiryDate?.Date;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid ImportGdId { get; private set; }
    public int LineNumber { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>the tariff code for the line</summary>
    public string? HsCode { get; private set; }

    public string? Description { get; private set; }
    public decimal Quantity { get; private set; }
    public string? Unit { get; private set; }

    /// <summary>null = no weight given</summary>
    public decimal? WeightKg { get; private set; }

    /// <summary>what the line is declared at — foreign per unit</summary>
    public decimal DeclaredUnitPriceForeign { get; private set; }

    public decimal DeclaredForeign { get; private set; }
    public decimal DeclaredRupees { get; private set; }

    /// <summary>the assessed price per unit, in foreign currency; may be null</summary>
    public decimal? AssessedUnitPriceForeign { get; private set; }

    public decimal AssessedRupees { get; private set; }
    public string? SroText { get; private set; }
    public string? BatchNo { get; private set; }
    public DateTime? MfgDate { get; private set; }
    public DateTime? ExpiryDate { get; private set; }

    // ---- computed by the service ----

    public decimal OwnDuties { get; private set; }
    public decimal ChargesShare { get; private set; }
    public decimal LandedCost { get; private set; }
    public decimal UnitCost { get; private set; }

    /// <summary>
    /// Sets all four costing figures in one call, overwriting any earlier ones; it does not check
    /// that they agree with each other and leaves ModifiedOn and ModifiedBy unchanged.
    /// </summary>
    public void SetCosting(decimal ownDuties, decimal chargesShare, decimal landedCost, decimal unitCost)
    {
        OwnDuties = ownDuties;
        ChargesShare = chargesShare;
        LandedCost = landedCost;
        UnitCost = unitCost;
    }
}
