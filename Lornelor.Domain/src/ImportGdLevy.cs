using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// One statutory levy on a GD line or on the whole GD.
///
/// A levy can carry a rate as well as its amount; the amount is what is stored
/// and posted.
/// </summary>
public sealed class ImportGdLevy : BaseEntity
{
    public string Code { get; private set; } = string.Empty;

    private ImportGdLevy() { }

    public ImportGdLevy(
        Guid importGdId, Guid? importGdLineId, int lineNumber, string code,
        decimal? ratePercent, decimal amount, ImportLevyTreatment treatment,
        string deviceId, string createdBy)
    {
        ImportGdId = importGdId;
        // A null line id marks a levy on the whole GD rather than on one line.
        ImportGdLineId = importGdLineId;
        LineNumber = lineNumber;
        // Codes are trimmed and upper-cased, so " st" and "ST" compare equal; a null code throws.
        Code = code.Trim().ToUpperInvariant();
        RatePercent = ratePercent;
        Amount = amount;
        Treatment = treatment;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid ImportGdId { get; private set; }

    /// <summary>null for a levy that was never keyed against a line</summary>
    public Guid? ImportGdLineId { get; private set; }

    public int LineNumber { get; private set; }
    /// <summary>
    /// Amount is never derived from RatePercent here; a rate and an amount that disagree are both
    /// stored as given.
    /// </summary>
    public decimal? RatePercent { get; private set; }
    public decimal Amount { get; private set; }
    public ImportLevyTreatment Treatment { get; private set; }
}
