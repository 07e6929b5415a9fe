/*
 * Holds the header of one journal entry and its lines; the entry's date loses its time of day.
 * Debit and credit totals are summed from the lines on each read, never stored, so any line added
 * through AddLine counts at once. ValidateBalanced compares the two sums and throws when they
 * differ, and lines are added first, then the entry is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class JournalEntry : BaseEntity
{
    private readonly List<JournalEntryLine> _lines = [];

    public string EntryNumber { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Starts true, and no method shown here changes it.
    /// </summary>
    public bool IsPosted { get; private set; } = true;

    private JournalEntry() { }

    public JournalEntry(
        Guid companyId, string entryNumber, DateTime entryDate, JournalEntryType entryType,
        string description, DocumentReferenceType? referenceType, Guid? referenceId,
        string? referenceNumber, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        EntryNumber = entryNumber;
        EntryDate = entryDate.Date;
        EntryType = entryType;
        Description = description;
        ReferenceType = referenceType;
        ReferenceId = referenceId;
        ReferenceNumber = referenceNumber;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public DateTime EntryDate { get; private set; }
    public JournalEntryType EntryType { get; private set; }
    public DocumentReferenceType? ReferenceType { get; private set; }
    public Guid? ReferenceId { get; private set; }
    public string? ReferenceNumber { get; private set; }

    /// <summary>
    /// Callers can read the lines but only add them through AddLine, which takes any line without
    /// checking its JournalEntryId.
    /// </summary>
    public IReadOnlyCollection<JournalEntryLine> Lines => _lines.AsReadOnly();

    public void AddLine(JournalEntryLine line) => _lines.Add(line);

    public decimal TotalDebit => _lines.Sum(l => l.DebitAmount);
    public decimal TotalCredit => _lines.Sum(l => l.CreditAmount);

    public void ValidateBalanced()
    {
        // Exact decimal comparison with no tolerance: debits of 100.00 against credits of 99.99
        // throw, while an entry with no lines passes, as both totals are 0.
        if (TotalDebit != TotalCredit)
        {
            throw new InvalidOperationException(
                $"Journal entry is not balanced. Debit={TotalDebit}, Credit={TotalCredit}");
        }
    }
}
