using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A change held for approval: a voucher posting (by its kind) or a change to another document
/// (by <see cref="Document"/>), written down as the request that makes it. It starts Pending at
/// level 1 and is signed off one level at a time; the last approval carries the change out, and a
/// rejection ends it. <see cref="CreatedBy"/> is the requester's id.
/// </summary>
public sealed class VoucherApproval : BaseEntity
{
    private VoucherApproval() { }

    /// <summary>Holds a voucher posting or a change to a voucher.</summary>
    public VoucherApproval(
        Guid companyId, VoucherKind kind, DateTime voucherDate, decimal amount, string description,
        string requestJson, string requestedBy, string deviceId, string createdBy,
        ApprovalAction action, Guid? targetVoucherId, string? targetNumber, int levelsNeeded)
    {
        CompanyId = companyId;
        Kind = kind;
        VoucherDate = voucherDate.Date;
        Amount = amount;
        Description = description;
        RequestJson = requestJson;
        RequestedBy = requestedBy;
        Action = action;
        TargetVoucherId = targetVoucherId;
        TargetNumber = targetNumber;
        Status = ApprovalStatus.Pending;
        Level = 1;
        LevelsNeeded = Math.Max(1, levelsNeeded);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    /// <summary>
    /// Holds a change to a document: <paramref name="requestType"/> is the full name of the request
    /// written in <paramref name="requestJson"/>, which approving runs again.
    /// </summary>
    public static VoucherApproval ForDocument(
        Guid companyId, string document, string? requestType, DateTime date, decimal amount,
        string description, string requestJson, string requestedBy, string deviceId, string createdBy,
        ApprovalAction action, Guid? targetId, string? targetNumber, int levelsNeeded)
    {
        var held = new VoucherApproval(companyId, default, date, amount, description, requestJson,
            requestedBy, deviceId, createdBy, action, targetId, targetNumber, levelsNeeded)
        {
            Document = document,
            RequestType = requestType,
        };
        return held;
    }

    public Guid CompanyId { get; private set; }
    public VoucherKind Kind { get; private set; }

    /// <summary>The document the request changes; null for a voucher.</summary>
    public string? Document { get; private set; }

    /// <summary>The full name of the held request's type, for a document.</summary>
    public string? RequestType { get; private set; }

    public DateTime VoucherDate { get; private set; }
    public decimal Amount { get; private set; }
    public string Description { get; private set; } = string.Empty;
    public string RequestJson { get; private set; } = string.Empty;

    /// <summary>The requester's name, as shown.</summary>
    public string RequestedBy { get; private set; } = string.Empty;

    public ApprovalAction Action { get; private set; }

    /// <summary>The record a change, cancellation or deletion is about.</summary>
    public Guid? TargetVoucherId { get; private set; }
    public string? TargetNumber { get; private set; }

    public ApprovalStatus Status { get; private set; }

    /// <summary>The level waiting for sign-off, from 1.</summary>
    public int Level { get; private set; }
    public int LevelsNeeded { get; private set; }

    /// <summary>True when the level waiting is the last one needed.</summary>
    public bool IsLastLevel => Level >= LevelsNeeded;

    /// <summary>The steps so far, as JSON.</summary>
    public string? HistoryJson { get; private set; }

    public string? DecidedBy { get; private set; }
    public DateTime? DecidedOn { get; private set; }
    public string? DecisionNote { get; private set; }

    /// <summary>The voucher or record the approved change made, and its number.</summary>
    public Guid? VoucherId { get; private set; }
    public string? VoucherNumber { get; private set; }

    /// <summary>The import row the held voucher came from.</summary>
    public string? ImportKey { get; private set; }

    public void SetHistory(string historyJson)
    {
        HistoryJson = historyJson;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>Signs off the level waiting and moves on to the next; the request stays Pending.</summary>
    public void PassLevel(string historyJson, string modifiedBy)
    {
        if (Status != ApprovalStatus.Pending)
            throw new InvalidOperationException("Only a pending approval can pass a level.");
        if (IsLastLevel)
            throw new InvalidOperationException("The last level approves the request; there is no level after it.");
        HistoryJson = historyJson;
        Level++;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>The last level's approval: the change has been made as <paramref name="voucherId"/>
    /// (<paramref name="number"/>).</summary>
    public void Approve(string decidedBy, Guid voucherId, string number, string modifiedBy)
    {
        if (Status != ApprovalStatus.Pending)
            throw new InvalidOperationException("Only a pending approval can be approved.");
        Status = ApprovalStatus.Approved;
        DecidedBy = decidedBy;
        DecidedOn = DateTime.UtcNow;
        VoucherId = voucherId;
        VoucherNumber = number;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Refuses the request at whatever level it waits; a blank note is kept as null.</summary>
    public void Reject(string decidedBy, string? note, string modifiedBy)
    {
        if (Status != ApprovalStatus.Pending)
            throw new InvalidOperationException("Only a pending approval can be rejected.");
        Status = ApprovalStatus.Rejected;
        DecidedBy = decidedBy;
        DecidedOn = DateTime.UtcNow;
        DecisionNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Stamps the import row the held voucher came from; kept to 300 characters, as on a voucher.</summary>
    public void MarkImported(string importKey)
    {
        ImportKey = importKey.Length > 300 ? importKey[..300] : importKey;
        ModifiedOn = DateTime.UtcNow;
    }
}
