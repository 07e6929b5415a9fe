/*
 * Records one user's request that another user check a document, identified by kind, route and
 * record id, along with copies of its number, amount and both names. The constructor starts it at
 * Pending. Respond moves it to Verified or Rejected and stamps the reply time, Cancel moves it to
 * Cancelled, and Reminded counts nudges. Each of these then updates ModifiedOn and ModifiedBy
 * through Touch.
 */
namespace Lornelor.Domain.Entities;

/// <summary>An internal "please verify" ask — one person sends it to another about a document. It stays pending until the recipient verifies or rejects it, or the sender cancels it.</summary>
public sealed class VerificationRequest : Lornelor.Domain.Entities.BaseEntity
{
    public System.Guid CompanyId { get; private set; }

    public string DocumentKind { get; private set; } = string.Empty;

    public string Route { get; private set; } = string.Empty;

    public System.Guid RecordId { get; private set; }

    public string? DocumentNumber { get; private set; }

    public decimal Amount { get; private set; }

    public System.Guid FromUserId { get; private set; }

    public string FromName { get; private set; } = string.Empty;

    public System.Guid ToUserId { get; private set; }

    public string ToName { get; private set; } = string.Empty;

    public string? Note { get; private set; }

    public System.DateTime? DueOn { get; private set; }

    public VerificationStatus Status { get; private set; }

    public string? Response { get; private set; }

    public System.DateTime? RespondedOn { get; private set; }

    public System.DateTime? LastRemindedOn { get; private set; }

    public int Reminders { get; private set; }

    private VerificationRequest()
    {
    }

    public VerificationRequest(System.Guid companyId, string documentKind, string route, System.Guid recordId, string? documentNumber, decimal amount, System.Guid fromUserId, string fromName, System.Guid toUserId, string toName, string? note, System.DateTime? dueOn, string? deviceId, string? createdBy)
    {
        CompanyId = companyId;
        DocumentKind = documentKind.Trim();
        Route = route;
        RecordId = recordId;
        DocumentNumber = string.IsNullOrWhiteSpace(documentNumber) ? null : documentNumber.Trim();
        Amount = amount;
        FromUserId = fromUserId;
        FromName = fromName;
        ToUserId = toUserId;
        ToName = toName;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // Only the date part is kept, so a due time of 14:30 is stored as midnight of that day.
        DueOn = dueOn?.Date;
        Status = VerificationStatus.Pending;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public void Respond(bool verified, string? response, string? modifiedBy)
    {
        // True gives Verified and false gives Rejected. A whitespace-only reply is stored as null,
        // and RespondedOn takes the current UTC time.
        Status = verified ? VerificationStatus.Verified : VerificationStatus.Rejected;
        Response = string.IsNullOrWhiteSpace(response) ? null : response.Trim();
        RespondedOn = System.DateTime.UtcNow;
        Touch(modifiedBy);
    }

    public void Cancel(string? modifiedBy)
    {
        // Only Status changes here, so any Response and RespondedOn already set remain as they
        // were.
        Status = VerificationStatus.Cancelled;
        Touch(modifiedBy);
    }

    public void Reminded(string? modifiedBy, System.DateTime? at = null)
    {
        // The caller may supply the reminder time, otherwise current UTC is used. Reminders counts
        // calls, so three calls give 3 while LastRemindedOn holds only the latest time.
        LastRemindedOn = at ?? System.DateTime.UtcNow;
        Reminders++;
        Touch(modifiedBy);
    }

    private void Touch(string? modifiedBy)
    {
        ModifiedOn = System.DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
