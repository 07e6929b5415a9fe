/*
 * Tracks a post-dated cheque in either direction as it moves from Pending to Cleared, Bounced or
 * Cancelled. Details can be edited only while the cheque is Pending, and the constructor reuses
 * Update so new cheques get the same checks. Clearing records the voucher and the account actually
 * used; bouncing and cancelling record a date and an optional reason. Every change goes through
 * Touch, which stamps the audit fields and marks the cheque for sync.
 */
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A post-dated cheque. A cheque received from a customer (in) or issued to
/// a supplier (out), held until it is cleared, bounces or is cancelled.
/// </summary>
public sealed class PostDatedCheque : BaseEntity
{
    public string PartyName { get; private set; } = string.Empty;
    public string ChequeNumber { get; private set; } = string.Empty;

    private PostDatedCheque() { }

    public PostDatedCheque(
        Guid companyId, ChequeDirection direction, Guid partyId, string partyName,
        string chequeNumber, string? bankName, DateTime chequeDate, decimal amount,
        Guid? cashBankAccountId, string? notes,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        Direction = direction;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
        // Status must be Pending before Update runs, because Update throws for any other status.
        Status = ChequeStatus.Pending;
        Update(partyId, partyName, chequeNumber, bankName, chequeDate, amount,
               cashBankAccountId, notes, createdBy);
    }

    public Guid CompanyId { get; private set; }
    public ChequeDirection Direction { get; private set; }
    public Guid PartyId { get; private set; }
    public string? BankName { get; private set; }
    public DateTime ChequeDate { get; private set; }
    public decimal Amount { get; private set; }

    /// <summary>
    /// The bank a received cheque will be deposited into, or the bank an
    /// issued cheque will be drawn on.
    /// </summary>
    public Guid? CashBankAccountId { get; private set; }
    public string? Notes { get; private set; }

    public ChequeStatus Status { get; private set; }
    public DateTime? StatusDate { get; private set; }
    public string? StatusNote { get; private set; }
    public Guid? VoucherId { get; private set; }
    public string? VoucherNumber { get; private set; }

    public void Update(Guid partyId, string partyName, string chequeNumber,
        string? bankName, DateTime chequeDate, decimal amount,
        Guid? cashBankAccountId, string? notes, string modifiedBy)
    {
        // All three checks run before any field is written, so a rejected edit leaves the cheque
        // unchanged. An amount of 0 or -10 is rejected, while 0.01 is accepted.
        if (Status != ChequeStatus.Pending)
            throw new InvalidOperationException("Only a pending cheque can be changed.");
        if (string.IsNullOrWhiteSpace(chequeNumber))
            throw new ArgumentException("The cheque number is required.", nameof(chequeNumber));
        if (amount <= 0)
            throw new ArgumentException("The amount must be above zero.", nameof(amount));

        PartyId = partyId;
        PartyName = partyName.Trim();
        ChequeNumber = chequeNumber.Trim();
        // Blank bank names and notes are stored as null rather than as empty strings.
        BankName = string.IsNullOrWhiteSpace(bankName) ? null : bankName.Trim();
        ChequeDate = chequeDate.Date;
        Amount = amount;
        CashBankAccountId = cashBankAccountId;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        Touch(modifiedBy);
    }

    /// <summary>
    /// Not guarded by status. It sets the status date and the voucher that settled the cheque.
    /// </summary>
    public void MarkCleared(DateTime on, Guid voucherId, string voucherNumber,
        Guid cashBankAccountId, string modifiedBy)
    {
        Status = ChequeStatus.Cleared;
        StatusDate = on.Date;
        VoucherId = voucherId;
        VoucherNumber = voucherNumber;
        // Replaces the account chosen at entry with the one the clearing voucher actually used.
        CashBankAccountId = cashBankAccountId;
        Touch(modifiedBy);
    }

    public void MarkBounced(DateTime on, string? reason, string modifiedBy)
    {
        Status = ChequeStatus.Bounced;
        StatusDate = on.Date;
        // Bounce and cancel both use StatusNote for the reason. A blank reason stores null and
        // replaces any earlier note, and the voucher fields are left as they were.
        StatusNote = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Touch(modifiedBy);
    }

    public void MarkCancelled(DateTime on, string? reason, string modifiedBy)
    {
        Status = ChequeStatus.Cancelled;
        StatusDate = on.Date;
        StatusNote = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Touch(modifiedBy);
    }

    private void Touch(string modifiedBy)
    {
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        // Setting SyncStatus to Pending flags the cheque for sync after each change.
        SyncStatus = SyncStatus.Pending;
    }
}
