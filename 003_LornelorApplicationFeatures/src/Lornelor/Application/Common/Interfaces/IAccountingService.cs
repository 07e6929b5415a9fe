using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Interfaces;

public interface IAccountingService
{
    /// <summary>
    /// Returns the new entry's id. The reference fields are nullable, so an entry does not have to
    /// point back to a source document.
    /// </summary>
    Task<Guid> PostJournalEntryAsync(Guid companyId, DateTime entryDate, JournalEntryType entryType,
        string? description, IReadOnlyList<JournalLineRequest> lines,
        DocumentReferenceType? referenceType, Guid? referenceId, string? referenceNumber,
        string userId, CancellationToken cancellationToken = default);
    Task EnsureDefaultAccountsAsync(Guid companyId, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up an account in the company's Chart of Accounts by its account code.
    /// </summary>
    Task<ChartOfAccountSnapshot> GetAccountByCodeAsync(Guid companyId, string accountCode, CancellationToken cancellationToken = default);
}
