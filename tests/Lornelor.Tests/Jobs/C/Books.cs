using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Reads of the stored books shared by the job tests in this folder.</summary>
static class Books
{
    public static Task<Guid> AccountAsync(TestHost host, string code) => host.WithScopeAsync(sp =>
        sp.GetRequiredService<IApplicationDbContext>().ChartOfAccounts.Where(a => a.Code == code).Select(a => a.Id).FirstAsync());

    public static Task<decimal> BalanceAsync(TestHost host, string code) => host.WithScopeAsync(sp =>
        sp.GetRequiredService<IApplicationDbContext>().ChartOfAccounts.Where(a => a.Code == code).Select(a => a.CurrentBalance).FirstAsync());

    /// <summary>Each live entry posted for a document: its debit and credit totals, in posting order.</summary>
    public static Task<List<(decimal Debit, decimal Credit)>> EntriesForAsync(TestHost host, Guid referenceId) => host.WithScopeAsync(async sp =>
    {
        var db = sp.GetRequiredService<IApplicationDbContext>();
        var ids = await db.JournalEntries.Where(e => e.ReferenceId == referenceId && !e.IsDeleted).Select(e => e.Id).ToListAsync();
        var lines = await db.JournalEntryLines.Where(l => ids.Contains(l.JournalEntryId) && !l.IsDeleted).ToListAsync();
        return ids.Select(id => (lines.Where(l => l.JournalEntryId == id).Sum(l => l.DebitAmount),
            lines.Where(l => l.JournalEntryId == id).Sum(l => l.CreditAmount))).ToList();
    });
}
