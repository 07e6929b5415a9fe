using System.Runtime.CompilerServices;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Interfaces;

public interface IAccountingService
{
    /// <summary>
    /// Returns the new entry's id. The reference fields are nullable, so an entry does not have to
    /// point back to a source document.
    /// </summary>
    [OverloadResolutionPriority(1)]
    Task<Guid> PostJournalEntryAsync(Guid companyId, DateTime entryDate, JournalEntryType entryType,
        string? description, IReadOnlyList<JournalLineRequest> lines,
        DocumentReferenceType? referenceType, Guid? referenceId, string? referenceNumber,
        string userId, CancellationToken cancellationToken = default);
    Task EnsureDefaultAccountsAsync(Guid companyId, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up an account in the company's Chart of Accounts by its account code.
    /// </summary>
    Task<ChartOfAccountSnapshot> GetAccountByCodeAsync(Guid companyId, string accountCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same posting under the other names parts of the product give its arguments (date/type,
    /// narration, source/sourceType/refType/documentType/sourceDocumentType and their ids,
    /// reference, createdBy/enteredBy/postedByUserId, ct). With <paramref name="settlementAccountCode"/>
    /// the difference between the lines' debits and credits is settled on that account.
    /// </summary>
    Task<Guid> PostJournalEntryAsync(Guid companyId = default, DateTime entryDate = default,
        JournalEntryType entryType = default, string? description = null,
        IReadOnlyList<JournalLineRequest>? lines = null, DocumentReferenceType? referenceType = null,
        Guid? referenceId = null, string? referenceNumber = null, string? userId = null,
        CancellationToken cancellationToken = default,
        DateTime? date = null, JournalEntryType? type = null, string? narration = null,
        DocumentReferenceType? source = null, DocumentReferenceType? sourceType = null,
        DocumentReferenceType? refType = null, DocumentReferenceType? documentType = null,
        DocumentReferenceType? sourceDocumentType = null,
        Guid? sourceId = null, Guid? refId = null, Guid? sourceDocumentId = null,
        string? reference = null, string? createdBy = null, string? enteredBy = null, string? postedByUserId = null,
        string? settlementAccountCode = null, CancellationToken ct = default)
    {
        var posted = (lines ?? []).ToList();
        if (settlementAccountCode is not null)
        {
            // The settling leg takes whatever the other lines leave over, on the side that balances them.
            var difference = posted.Sum(l => l.DebitAmount) - posted.Sum(l => l.CreditAmount);
            if (difference != 0)
                posted.Add(difference > 0
                    ? new JournalLineRequest(settlementAccountCode, 0m, difference, narration ?? description)
                    : new JournalLineRequest(settlementAccountCode, -difference, 0m, narration ?? description));
        }
        return PostJournalEntryAsync(companyId,
            date ?? entryDate, type ?? entryType, description ?? narration, posted,
            referenceType ?? source ?? sourceType ?? refType ?? documentType ?? sourceDocumentType,
            referenceId ?? sourceId ?? refId ?? sourceDocumentId,
            referenceNumber ?? reference,
            userId ?? createdBy ?? enteredBy ?? postedByUserId
                ?? throw new ArgumentNullException(nameof(userId), "A posting needs the user it is made by."),
            cancellationToken.CanBeCanceled ? cancellationToken : ct);
    }

    /// <summary>The same posting with a performing employee, who is named in no line and so not kept.</summary>
    Task<Guid> PostJournalEntryAsync(Guid companyId, DateTime entryDate, JournalEntryType entryType,
        string? description, IReadOnlyList<JournalLineRequest> lines,
        DocumentReferenceType? referenceType, Guid? referenceId, Guid? performedByEmployeeId,
        string postedByUserId, CancellationToken cancellationToken = default)
        => PostJournalEntryAsync(companyId, entryDate, entryType, description, lines, referenceType, referenceId,
            (string?)null, postedByUserId, cancellationToken);

    /// <summary>The financial year that holds <paramref name="date"/>, with its state; null when none does.</summary>
    Task<AccountingPeriodState?> GetPeriodForAsync(Guid companyId, DateTime date, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each employee's provident-fund balance (their own PF payable account) as at
    /// <paramref name="asOf"/> (all postings when null).
    /// </summary>
    Task<IReadOnlyList<ProvidentFundBalance>> GetPfBalancesAsync(Guid companyId, CancellationToken cancellationToken = default,
        DateTime? asOf = null);
}

/// <summary>
/// A financial year as a posting sees it: its dates, whether it is closed (<c>FinancialYearStatus.Closed</c>)
/// and whether its figures were verified and locked (<c>FinancialYearStatus.Locked</c>).
/// </summary>
public sealed record AccountingPeriodState(Guid FinancialYearId, string Name, DateTime StartDate, DateTime EndDate,
    bool IsClosed, bool IsVerified);

/// <summary>One employee's provident-fund balance and the account it sits on.</summary>
public sealed record ProvidentFundBalance(Guid EmployeeId, Guid AccountId, string AccountCode, string AccountName,
    decimal Balance);
