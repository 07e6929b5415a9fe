/*
 * Holds one line of a journal entry: a debit amount, a credit amount, and copies of the account's
 * code and name kept beside its id. Both amounts are stored as given; nothing here stops a line
 * from carrying both or neither. MoveToAccount changes the account id and then calls Relabel,
 * which rewrites the copied code and name and stamps the change.
 */
using System;

namespace Lornelor.Domain.Entities;

public sealed class JournalEntryLine : BaseEntity
{
    public Guid JournalEntryId { get; private set; }
    public Guid AccountId { get; private set; }
    public string AccountCode { get; private set; } = string.Empty;
    public string AccountName { get; private set; } = string.Empty;
    public decimal DebitAmount { get; private set; }
    public decimal CreditAmount { get; private set; }
    public string? Description { get; private set; }

    /// <summary>
    /// The cost centre this line's money is booked to; null where the line
    /// belongs to none.
    /// </summary>
    public Guid? CostCentreId { get; private set; }

    /// <summary>The entry this line belongs to.</summary>
    public JournalEntry JournalEntry { get; private set; } = null!;

    /// <summary>The account the line is booked to.</summary>
    public ChartOfAccount Account { get; private set; } = null!;

    private JournalEntryLine() { }

    public JournalEntryLine(
        Guid journalEntryId, Guid accountId, string accountCode, string accountName,
        decimal debitAmount, decimal creditAmount, string? description,
        string deviceId, string createdBy, Guid? costCentreId = null)
    {
        // Left null when the caller omits it, so the line belongs to no cost centre.
        CostCentreId = costCentreId;
        JournalEntryId = journalEntryId;
        AccountId = accountId;
        AccountCode = accountCode;
        AccountName = accountName;
        DebitAmount = debitAmount;
        CreditAmount = creditAmount;
        Description = description;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    /// <summary>
    /// Sets the id first and then calls Relabel for the code, name and modification stamp, so the
    /// id, code and name change together.
    /// </summary>
    public void MoveToAccount(Guid accountId, string accountCode, string accountName, string? modifiedBy)
    {
        AccountId = accountId;
        Relabel(accountCode, accountName, modifiedBy);
    }

    /// <summary>
    /// Changes only the copied code and name, leaving AccountId alone, so the label can be
    /// corrected without moving the line; modifiedBy may be null.
    /// </summary>
    public void Relabel(string accountCode, string accountName, string? modifiedBy)
    {
        AccountCode = accountCode;
        AccountName = accountName;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
