using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// An amount borne on the GD itself — handling charges, stamp duty, transport
/// and the like — credited to the account the charge names.
/// </summary>
public sealed class ImportGdCharge : BaseEntity
{
    private ImportGdCharge() { }

    public ImportGdCharge(
        Guid importGdId, string description, decimal amount, string creditAccountCode,
        ImportChargeSpread spread, string? reference, string deviceId, string createdBy)
    {
        ImportGdId = importGdId;
        // Description and the credit account code are required, since Trim on null throws; a blank
        // reference becomes null.
        Description = description.Trim();
        Amount = amount;
        CreditAccountCode = creditAccountCode.Trim();
        Spread = spread;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid ImportGdId { get; private set; }
    public string Description { get; private set; } = string.Empty;
    public decimal Amount { get; private set; }
    public string CreditAccountCode { get; private set; } = string.Empty;
    /// <summary>
    /// Spread is only recorded; how the charge is divided across lines is not decided in this
    /// class.
    /// </summary>
    public ImportChargeSpread Spread { get; private set; }
    public string? Reference { get; private set; }
}
