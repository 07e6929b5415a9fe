/*
 * Checks two books checks. The first is the missing-numbers check. With automatic numbering off, a
 * sales invoice is typed three numbers past the first, and the two skipped numbers are reported as
 * one gap. The second is the journal check. An entry of 100 debit against 90 credit is written
 * straight to the context rather than through a request, and the check reports it as wrong by 10.
 * A FromDate after the entry's date leaves it out. Before either change, one normal sale produces
 * no gap and no debit-credit problem.
 */
using System.Text.RegularExpressions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class BooksIntegrityTests
{
    [Fact]
    public async Task Journal_check_finds_an_unbalanced_entry_and_missing_numbers_find_a_gap()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var first = await s.SellAsync(host, DateTime.Today);
        Assert.Empty((await host.SendAsync(new GetMissingNumbersQuery())).Value);
        // The normal sale's entry balances, so no problem starting with "Debits" appears.
        Assert.DoesNotContain((await host.SendAsync(new GetJournalCheckQuery())).Value, p => p.Problem.StartsWith("Debits"));

        // With automatic numbering off, the next invoice is typed three on from the first, leaving two unused.
        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        await host.SendAsync(new SaveCompanyOptionsCommand(options with { InvoiceNumbering = options.InvoiceNumbering with { AutoNumber = false } }));
        // The lazy prefix leaves every trailing digit to the second group. For example, "INV-0001"
        // splits into "INV-" and "0001".
        var m = Regex.Match(first.InvoiceNumber, @"^(.*?)(\d+)$");
        var width = m.Groups[2].Value.Length;
        // The number is padded back to its width, so "INV-0001" with n = 3 gives "INV-0004".
        string Nth(int n) => m.Groups[1].Value + (int.Parse(m.Groups[2].Value) + n).ToString().PadLeft(width, '0');
        var typed = await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse, [new DocumentLineInput(s.Pen, 1, 10m)],
            InvoiceDate: DateTime.Today, InvoiceNumber: Nth(3)));
        Assert.True(typed.IsSuccess, typed.Error);
        var gap = (await host.SendAsync(new GetMissingNumbersQuery())).Value.Single();
        // Numbers one and two past the first were never used, so there is one gap of 2 from Nth(1)
        // to Nth(2).
        Assert.Equal(("Sales invoice", Nth(1), Nth(2), 2L), (gap.Document, gap.First, gap.Last, gap.Count));

        // An entry whose lines don't balance (as an old import could leave one) is found.
        var entryId = await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var company = await db.Companies.Select(c => c.Id).SingleAsync();
            var accounts = await db.ChartOfAccounts.Where(a => a.CompanyId == company && (a.Code == "1101001" || a.Code == "4101001")).ToListAsync();
            // The entry is dated two days back, which is what lets the dated check below leave it
            // out.
            var entry = new JournalEntry(company, "JE-OLD-1", DateTime.Today.AddDays(-2), JournalEntryType.General, "Imported cash sale", null, null, null, "test", "test");
            var cash = accounts.Single(a => a.Code == "1101001");
            var sales = accounts.Single(a => a.Code == "4101001");
            entry.AddLine(new JournalEntryLine(entry.Id, cash.Id, cash.Code, cash.Name, 100m, 0m, null, "test", "test"));
            // The credit is 90 against the 100 debit, so the lines differ by 10.
            entry.AddLine(new JournalEntryLine(entry.Id, sales.Id, sales.Code, sales.Name, 0m, 90m, null, "test", "test"));
            db.JournalEntries.Add(entry);
            await db.SaveChangesAsync("test");
            return entry.Id;
        });
        var problem = (await host.SendAsync(new GetJournalCheckQuery())).Value.Single(p => p.EntryId == entryId);
        // The amount is the difference, 100 − 90 = 10.
        Assert.Equal((JournalProblemLevel.Wrong, "Debits 100.00 do not equal credits 90.00", 10m), (problem.Level, problem.Problem, problem.Amount));
        // The entry is two days old, so a check from today onward does not reach it.
        Assert.DoesNotContain((await host.SendAsync(new GetJournalCheckQuery(FromDate: DateTime.Today))).Value, p => p.EntryId == entryId);
    }
}
