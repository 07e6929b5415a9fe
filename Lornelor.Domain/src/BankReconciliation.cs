using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Bank & Cash reconciliation session, Busy-style: you enter the last
/// statement's closing balance, the system lists every bank-account posting, you
/// tick what matches the statement, and when the statement's ending balance =
/// cleared balance, the session is locked (completed). The unticked difference
/// stays uncleared and gets matched at the next session.
/// </summary>
public sealed class BankReconciliation : BaseEntity
{
    /// <summary>
    /// Private so that code outside the class can only create a session through the validating
    /// constructor.
    /// </summary>
    private BankReconciliation() { }

    public BankReconciliation(
        Guid companyId,
        Guid bankAccountId,
        string bankAccountCode,
        string bankAccountName,
        DateTime statementDate,
        decimal beginningBalance,
        decimal statementEndingBalance,
        string deviceId,
        string createdBy)
    {
        if (string.IsNullOrWhiteSpace(bankAccountCode))
            throw new ArgumentException("Bank account code is required.", nameof(bankAccountCode));
        CompanyId = companyId;
        BankAccountId = bankAccountId;
        BankAccountCode = bankAccountCode.Trim();
        BankAccountName = (bankAccountName ?? string.Empty).Trim();
        // The time part is dropped, so statement dates compare by calendar day.
        StatementDate = statementDate.Date;
        BeginningBalance = beginningBalance;
        StatementEndingBalance = statementEndingBalance;
        // Clearing starts from the opening balance. For example, beginning 1,000 and ending 1,500
        // gives a Difference of 500 until lines netting 500 are cleared.
        ClearedBalance = beginningBalance;
        Status = ReconciliationStatus.Draft;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid BankAccountId { get; private set; }
    public string BankAccountCode { get; private set; } = string.Empty;
    public string BankAccountName { get; private set; } = string.Empty;

    /// <summary>
    /// Stamp the live chart code in place (Bank &amp; Cash reads bank accounts
    /// straight from the live CoA) — the retired string is simply overwritten.
    /// </summary>
    public void Relabel(string bankAccountCode) => BankAccountCode = bankAccountCode;
    public DateTime StatementDate { get; private set; }

    public decimal BeginningBalance { get; private set; }
    public decimal StatementEndingBalance { get; private set; }
    public decimal ClearedBalance { get; private set; }
    public ReconciliationStatus Status { get; private set; }
    public DateTime? ReconciledOn { get; private set; }

    private readonly List<BankReconciliationLine> _lines = [];
    public IReadOnlyCollection<BankReconciliationLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// A positive value means the statement shows more than has been cleared so far.
    /// </summary>
    public decimal Difference => StatementEndingBalance - ClearedBalance;

    public void AddClearedLine(BankReconciliationLine line)
    {
        // Each cleared line shifts the balance by debit minus credit. A 200 debit adds 200 and a
        // 50 credit takes off 50.
        _lines.Add(line);
        // Debit-in positive for asset accounts; the caller decides sign based on
        // account type if it ever needs to check a liability/NTN control account.
        ClearedBalance += line.Debit - line.Credit;
    }

    /// <summary>
    /// Refuses to lock the session unless the difference is exactly zero — the
    /// whole point of the Busy flow is that you can't sign off with an
    /// unexplained gap. If you genuinely want to stop partway, just leave the
    /// Draft session open.
    /// </summary>
    public void Complete(DateTime reconciledOn, string modifiedBy)
    {
        // A completed session can't be completed again, so ReconciledOn is set only once.
        if (Status == ReconciliationStatus.Completed)
            throw new InvalidOperationException("This reconciliation is already completed.");
        // The comparison is on the value rounded to cents. A residue of 0.004 passes, while 0.01
        // still blocks completion.
        if (Math.Round(Difference, 2) != 0)
            throw new InvalidOperationException(
                $"Reconciliation does not balance. Difference={Difference:0.##}. " +
                "Clear the lines that match the statement first.");
        Status = ReconciliationStatus.Completed;
        ReconciledOn = reconciledOn;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

/// <summary>
/// A snapshot of one journal entry line ticked in a session. The entry number, date and amounts are
/// stored on the line itself.
/// </summary>
public sealed class BankReconciliationLine : BaseEntity
{
    private BankReconciliationLine() { }

    public BankReconciliationLine(Guid bankReconciliationId, Guid journalEntryId, Guid journalEntryLineId,
        string entryNumber, DateTime entryDate, string? description, decimal debit, decimal credit,
        string deviceId, string createdBy)
    {
        BankReconciliationId = bankReconciliationId;
        JournalEntryId = journalEntryId;
        JournalEntryLineId = journalEntryLineId;
        EntryNumber = entryNumber;
        // Stored as a date only, matching StatementDate.
        EntryDate = entryDate.Date;
        Description = description;
        Debit = debit;
        Credit = credit;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid BankReconciliationId { get; private set; }
    public Guid JournalEntryId { get; private set; }
    public Guid JournalEntryLineId { get; private set; }
    public string EntryNumber { get; private set; } = string.Empty;
    public DateTime EntryDate { get; private set; }
    public string? Description { get; private set; }
    public decimal Debit { get; private set; }
    public decimal Credit { get; private set; }
}
