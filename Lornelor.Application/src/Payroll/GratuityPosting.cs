using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Posts the month's gratuity provision and keeps the gratuity liability
/// ledger in step with it.
///
/// With the monthly-provision method, this month's provision for each
/// employee is added to their liability balance and expensed.  Nothing is
/// posted unless the gratuity feature and monthly provisioning are both
/// switched on.
/// </summary>
internal static class GratuityPosting
{
    /// <summary>
    /// The month's provision for the paying cohort: one ledger entry per
    /// employee with a provision, and the balanced expense journal.  The
    /// journal amounts total the entries' sum, so the two never drift.
    /// </summary>
    public static async Task<(List<JournalLineRequest> Journal,
        List<GratuityEntry> Entries)> ForPayrollAsync(
        IApplicationDbContext db, Guid companyId, CompanyOptions options,
        DateTime month, IReadOnlyList<PayrollLine> paying,
        string description, string? deviceId, string? userId,
        CancellationToken ct)
    {
        // Both switches must be on; either one off posts nothing and returns two empty lists.
        if (!options.Features.Gratuity
            || !options.Payroll.Gratuity.MonthlyProvision)
            return ([], []);

        // Only lines that include salary get a provision; other paying lines are skipped.
        var ids = paying.Where(l => l.IncludesSalary)
            .Select(l => l.EmployeeId).ToList();
        // Returning here skips the provision query when no one draws salary.
        if (ids.Count == 0) return ([], []);

        var dues = await GratuityBook.MonthProvisionAsync(
            db, companyId, options.Payroll.Gratuity, month, ids, ct);
        var total = dues.Values.Sum();
        // If positive and negative dues cancel to zero, neither the journal nor any per-employee
        // entry is posted.
        if (total == 0m) return ([], []);

        var expenseAccount = await PayrollAccounts.EnsureAsync(
            db, companyId, "Provision for Gratuity", "2202",
            AccountType.Liability, deviceId, userId, ct);
        var payrollExpense = await PayrollAccounts.EnsureAsync(
            db, companyId, "Gratuity Expense", "6101",
            AccountType.Expense, deviceId, userId, ct);

        // A total of -150 debits Provision for Gratuity 150 and credits Gratuity Expense 150, so
        // no line carries a negative amount.
        var memo = $"Gratuity provision — {description}";
        // A negative provision reverses the lines.
        var journal = total > 0m
            ? new List<JournalLineRequest>
            {
                new(payrollExpense, total, 0, memo),
                new(expenseAccount, 0, total, memo),
            }
            : new List<JournalLineRequest>
            {
                new(expenseAccount, -total, 0, memo),
                new(payrollExpense, 0, -total, memo),
            };

        // ToDictionary throws if an employee appears twice in paying.
        var names = paying.ToDictionary(l => l.EmployeeId, l => l.Name);
        // Entries are dated on the month's last day: any day in April gives the 30th.
        var entries = dues.Select(kv => new GratuityEntry(
            companyId, kv.Key, names.GetValueOrDefault(kv.Key) ?? "",
            GratuityEntryKind.Provision,
            new DateTime(month.Year, month.Month, 1).AddMonths(1).AddDays(-1),
            kv.Value,
            $"Provision {month:MMMM yyyy}", deviceId, userId)).ToList();
        return (journal, entries);
    }

    /// <summary>
    /// Removes a run's state: soft-deletes every gratuity entry posted by
    /// the run.  The ledger journal is reversed by the caller with the rest.
    /// </summary>
    public static async Task RemoveForRunAsync(IApplicationDbContext db,
        Guid runId, string? userId, CancellationToken ct)
    {
        // Nothing is saved here; the caller's save persists these flags.
        foreach (var e in await db.GratuityEntries
            .Where(g => g.PayrollRunId == runId && !g.IsDeleted).ToListAsync(ct))
        {
            e.IsDeleted = true;
            e.ModifiedOn = DateTime.UtcNow;
            e.ModifiedBy = userId;
        }
    }
}
