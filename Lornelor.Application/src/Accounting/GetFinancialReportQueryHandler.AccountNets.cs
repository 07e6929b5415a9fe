using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    // Net signed balance per account up to a date — debit minus credit.
    // The aggregate runs in the database: Join → Where → GroupBy → Sum is
    // translated by EF Core into a single GROUP BY, so only one
    // (account, net) row per account crosses the wire — never the ledger.
    // A null 'from' widens to "all time".
    // The closing entry is a year-end bookkeeping artifact, not daily trade:
    // callers may leave it out.
    private async Task<Dictionary<Guid, decimal>> NetsAsync(
        Guid companyId,
        DateTime? from,
        DateTime to,
        bool leaveOutClosing,
        CancellationToken ct)
    {
        // The inner join drops lines whose entry row is absent. 'to' is inclusive.
        var query = _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(),
                  l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted && x.e.EntryDate <= to)
            .Select(x => new
            {
                x.l.AccountId,
                x.l.DebitAmount,
                x.l.CreditAmount,
                x.e.EntryDate,
                x.e.EntryType
            });

        if (from.HasValue)
        {
            // Copying into a non-nullable local gives the lambda a plain DateTime for EF Core to
            // send as a parameter. The start bound is inclusive.
            var f = from.Value;
            query = query.Where(x => x.EntryDate >= f);
        }
        if (leaveOutClosing)
        {
            // The closing entry brings the year's net profit into retained
            // earnings.
            query = query.Where(x => !ClosingTypes.Contains(x.EntryType));
        }

        // Accounts with no lines in range get no key, so callers must read a missing key as zero.
        // Debits 500 and credits 200 give 300; credit-side accounts come out negative.
        return await query
            .GroupBy(x => x.AccountId)
            .Select(g => new
            {
                Key = g.Key,
                Net = g.Sum(x => x.DebitAmount - x.CreditAmount)
            })
            .ToDictionaryAsync(x => x.Key, x => x.Net, ct);
    }
}
