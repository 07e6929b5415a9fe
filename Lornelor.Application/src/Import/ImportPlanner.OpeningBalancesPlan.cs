using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
namespace Lornelor.Application.Features.Import;

internal sealed partial class ImportPlanner
{
    // ---------- Chart of accounts ----------

    private async Task PlanOpeningBalancesAsync(List<(int Row, RowValues Values)> rows, ImportPlan plan, CancellationToken ct)
    {
        // Every account in the chart, looked up by a row's "account" column.
        var accounts = await _db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == _companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.IsGroup, a.AccountType }).ToListAsync(ct);

        var taken = new Dictionary<Guid, int>(); // account → the sheet row that used it

        // The opening balances already posted, so a re-run can be told apart
        // from a first run, and an account that already has one is not
        // posted a second time even if the file is imported again.
        var posted = await Features.Accounting.OpeningBalances.ForAccountsAsync(_db, _companyId, ct);

        // One account, however it was written - code (new charts) or name
        // (rows filed before account codes).
        static string Key(string value) => value.WhitespaceNormalized();

        foreach (var (row, file) in rows)
        {
            var problems = new List<string>();
            var given = file.Get("account");
            // Match by exact code first, then by name with non-group accounts first (false sorts
            // before true), then by an old renamed name that maps to a non-group account. An empty
            // cell never matches.
            var found = given.Length == 0
                ? null
                : accounts.FirstOrDefault(a => Key(a.Code) == Key(given))
                ?? accounts.Where(a => Key(a.Name) == Key(given)).OrderBy(a => a.IsGroup).FirstOrDefault()
                ?? StandardChartOfAccounts.RenamedFrom
                    .Where(r => Key(r.Name) == Key(given))
                    .Select(r => accounts.FirstOrDefault(a => Key(a.Code) == Key(r.Code)))
                    .FirstOrDefault(a => a is not null && !a.IsGroup);

            if (given.Length == 0)
                problems.Add("Account is empty.");
            else if (found is null)
                problems.Add($"There is no account \"{given}\" in the chart of accounts.");
            else if (found.IsGroup)
                problems.Add($"\"{found.Code} {found.Name}\" is a group; give the opening balance to the accounts under it.");
            else if (!ChartRules.AllowsOpeningBalance(found.Code))
                problems.Add(found.Code == "1103001"
                    ? "Debtors' opening balance comes from each customer: use the Customers import."
                    : found.Code == "2101001"
                        ? "Creditors' opening balance comes from each supplier: use the Suppliers import."
                        : "Stock's opening balance comes from each product's opening stock: use the Products import or Opening Stock.");
            else if (taken.TryGetValue(found.Id, out var firstRow))
                problems.Add($"The same account is on row {firstRow}.");

            // The account is recorded even on a row with errors, so a later row naming it reports
            // this row. TryAdd keeps the first row that used it.
            if (found is not null)
                taken.TryAdd(found.Id, row);

            // Debit-normal accounts decide how a signed Amount is split. With no account found,
            // the row is treated as not debit-normal.
            var opening = Opening(file, found is not null && ChartRules.IsDebitNormal(found.AccountType), problems, "amount", "debit", "credit");
            if (opening is null && problems.Count == 0)
                problems.Add("Fill in Debit or Credit (or Amount).");

            var r = Row(row, found is null ? given : $"{found.Code} {found.Name}", problems);
            plan.Rows.Add(r);
            if (r.Status == ImportRowStatus.Error)
                continue;

            // Opening is null only when problems is non-empty, since the step above adds one when
            // nothing else did.
            var (debit, credit) = opening!.Value;
            if (debit == 0m && credit == 0m)
            {
                r.Status = ImportRowStatus.Skip;
                r.Message = "No amount.";
                continue;
            }

            r.Status = ImportRowStatus.Ready;
            r.Posts = true;
            r.Message = debit > 0m ? $"Opening {debit:N2} Dr." : $"Opening {credit:N2} Cr.";

            var account = found!.Id;
            // For example, Debit 500 gives 500 and Credit 200 gives -200.
            var targetNet = debit - credit; // what the book should read afterwards, in its own sign
            // Accounts with no posted balance read 0, and so does one whose posted net is exactly
            // zero. Both take the first-run path.
            var current = posted.GetValueOrDefault(account);

            if (current != 0m)
            {
                // Exact decimal equality: a re-run with the same amount is skipped.
                if (current == targetNet)
                {
                    // Importing the same file again must not double the balance.
                    r.Status = ImportRowStatus.Skip;
                    r.Posts = false;
                    r.Message = $"Already {NetLabel(current)}.";
                    continue;
                }

                if (_existing == ExistingRecords.Skip)
                {
                    r.Status = ImportRowStatus.Skip;
                    r.Posts = false;
                    r.Message = $"Already has an opening balance of {NetLabel(current)}; left as it is (choose Update to replace it).";
                    continue;
                }

                // Replace with the net - one posting, whatever was typed before.
                r.Status = ImportRowStatus.Update;
                r.Message = $"Replaces {NetLabel(current)} with {NetLabel(targetNet)} (only the difference is posted).";
            }

            // This is deferred and runs only when the plan is executed, through the same command
            // the chart screen saves an opening balance with.
            r.Run = ctx => ApplyOpeningBalanceAsync(ctx, account, debit, credit);
        }
    }
}
