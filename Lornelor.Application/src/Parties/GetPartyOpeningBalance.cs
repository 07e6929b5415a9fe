using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// The party's opening balance and, when one is set, the date it is dated — or no date when the
/// party has no opening balance.
/// </summary>
public record GetPartyOpeningBalanceQuery(PartyKind Kind, Guid PartyId) : IRequest<Result<PartyOpeningDto>>;

public sealed class GetPartyOpeningBalanceQueryHandler(IApplicationDbContext context) : IRequestHandler<GetPartyOpeningBalanceQuery, Result<PartyOpeningDto>>
{
    public async Task<Result<PartyOpeningDto>> Handle(GetPartyOpeningBalanceQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope this returns the failure before anything reads the ledger.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PartyOpeningDto>();

        var entries = await PartyOpenings.EntriesAsync(context, companyId, request.Kind, request.PartyId, cancellationToken);
        // Each Debit is already a net figure, so a credit-heavy opening gives a negative balance:
        // batches of 300 and -100 give 200. No entries give 0.
        var balance = entries.Sum(e => e.Debit);
        // Entries are ordered by date, so the first is the earliest; no date when there are none.
        return Result.Success(new PartyOpeningDto(balance, entries.Count == 0 ? null : entries[0].Date));
    }
}

/// <summary>The entries behind a party's opening balance — one per dated batch — read straight off
/// the ledger, and the amount it carries there.</summary>
internal static class PartyOpenings
{
    /// <summary>The control account carrying a party's opening balance — AR for a well, AP otherwise.</summary>
    public static string ControlCode(PartyKind kind) => kind != default ? "2101001" : "1103001";

    /// <summary>The party's opening-balance entries — their dates, numbers and net (debit minus credit) amounts.</summary>
    public static async Task<List<(DateTime Date, string Reference, decimal Debit)>> EntriesAsync(
        IApplicationDbContext context, Guid companyId, PartyKind kind, Guid partyId, CancellationToken cancellationToken)
    {
        // Only the default kind uses the second account; every other kind shares the first.
        var code = ControlCode(kind);
        var rows = await (from e in context.JournalEntries.AsNoTracking()
                          join l in context.JournalEntryLines.AsNoTracking() on e.Id equals l.JournalEntryId
                          where e.CompanyId == companyId && !e.IsDeleted
                                && e.EntryType == JournalEntryType.OpeningBalance
                                && e.ReferenceId == partyId
                                && l.AccountCode == code
                          select new { e.EntryDate, e.EntryNumber, Net = l.DebitAmount - l.CreditAmount })
                         .ToListAsync(cancellationToken);

        // Lines sharing date and number fold into one net amount, e.g. debit 500 and credit 200
        // give 300.
        return rows.GroupBy(r => (r.EntryDate, r.EntryNumber))
                   .Select(g => (g.Key.EntryDate, g.Key.EntryNumber, Debit: g.Sum(r => r.Net)))
                   .OrderBy(x => x.EntryDate)
                   .ToList();
    }
}
