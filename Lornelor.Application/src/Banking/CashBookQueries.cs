/*
 * Builds the cash book listing for the current company. The handler selects non-deleted journal
 * entries of three cash-related types. It then sums each entry's debit-side lines in a second
 * query and joins the totals back in memory. The result is ordered by entry date.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;
using MediatR;
namespace Lornelor.Application.Features.Banking;

public record CashbookEntryDto(Guid Id, string EntryNumber, DateTime EntryDate, string Description, string? ReferenceNumber, decimal Amount);

public record GetCashbookEntriesQuery() : IRequest<Result<List<CashbookEntryDto>>>;

public class GetCashbookEntriesHandler : IRequestHandler<GetCashbookEntriesQuery, Result<List<CashbookEntryDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetCashbookEntriesHandler(IApplicationDbContext db) => _db = db;

    /// <summary>The journal entries the cash book records: deposits, expense payments, credit-card payments.</summary>
    private static readonly JournalEntryType[] CashbookTypes =
        [JournalEntryType.CashReceipt, JournalEntryType.CashExpense, JournalEntryType.CreditCardPayment];

    public async Task<Result<List<CashbookEntryDto>>> Handle(GetCashbookEntriesQuery request, CancellationToken ct)
    {
        // Without a company in scope, the MissingCompany failure is returned and no query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<List<CashbookEntryDto>>();

        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && CashbookTypes.Contains(e.EntryType))
            .Select(e => new { e.Id, e.EntryNumber, e.EntryDate, e.Description, e.ReferenceNumber })
            .ToListAsync(ct);
        // The ids of the loaded entries restrict the line query to just those entries.
        var ids = entries.Select(e => e.Id).ToList();
        // The amount shown is the total of an entry's debit amounts, grouped and summed in the
        // database, giving one dictionary key per entry that has lines.
        var totalDebit = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => ids.Contains(l.JournalEntryId))
            .GroupBy(l => l.JournalEntryId)
            .Select(g => new { g.Key, Amount = g.Sum(l => l.DebitAmount) })
            .ToDictionaryAsync(x => x.Key, x => x.Amount, ct);
        var list = entries
            .Select(e => new CashbookEntryDto(e.Id, e.EntryNumber, e.EntryDate, e.Description, e.ReferenceNumber, totalDebit.GetValueOrDefault(e.Id)))
            .OrderBy(e => e.EntryDate)
            .ToList();
        return Result<List<CashbookEntryDto>>.Ok(list);
    }
}
