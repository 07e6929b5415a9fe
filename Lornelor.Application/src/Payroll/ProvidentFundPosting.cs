using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Payroll;

/// <summary>What a posting is for; decides the document it references in the books.</summary>
public enum OracPurpose
{
    /// <summary>A provident-fund payment.</summary>
    PostPf,
}

/// <summary>The provident-fund rules in force from <see cref="From"/> (null = from the start).</summary>
public sealed record PfPlan(DateTime? From, decimal EmployeePercent, decimal EmployerPercent, bool HeldInTrust);

/// <summary>Reads the payroll plans a company has set up.</summary>
public static class PayrollPlanResolver
{
    /// <summary>
    /// The company's provident-fund plans. A company with the provident fund off has none; one with it
    /// on has the plan its payroll settings describe, in force from the start.
    /// </summary>
    public static async Task<IReadOnlyList<PfPlan>> LoadPfPlansAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var payroll = (await CompanyOptions.LoadAsync(db, companyId, ct)).Payroll;
        return payroll.UsePf
            ? [new PfPlan(null, payroll.PfEmployeePercent, payroll.PfEmployerPercent, payroll.PfHeldInTrust)]
            : [];
    }
}

/// <summary>Picks the plan in force on a date.</summary>
public static class PlanSelector
{
    /// <summary>The latest plan starting on or before <paramref name="date"/>; null when none has started.</summary>
    public static PfPlan? ForDate(IReadOnlyList<PfPlan> plans, DateTime date) =>
        plans.Where(p => p.From is null || p.From.Value.Date <= date.Date)
            .OrderByDescending(p => p.From ?? DateTime.MinValue)
            .FirstOrDefault();
}

/// <summary>The payroll account codes a posting needs.</summary>
public sealed record PayrollAccountCodes(string PfFundCode, string PfExpenseCode);

/// <summary>Finds the accounts payroll postings go to, by the names payroll gives them.</summary>
public static class PayrollAccountRouter
{
    /// <summary>
    /// The company's provident-fund accounts: the fund (held in trust or outside it, as the payroll
    /// settings say) and the company's contribution expense. Accounts that are missing are added to
    /// the chart under their groups and saved with the caller's work.
    /// </summary>
    public static async Task<PayrollAccountCodes> Resolve(IApplicationDbContext db, Guid companyId)
    {
        var options = (await CompanyOptions.LoadAsync(db, companyId, CancellationToken.None)).Payroll;
        var fund = await PayrollAccounts.EnsurePfAsync(db, companyId, options, string.Empty, null, CancellationToken.None);
        var expense = await PayrollAccounts.EnsureAsync(db, companyId, PayrollAccounts.PfExpense, "6101",
            AccountType.Expense, string.Empty, null, CancellationToken.None);
        return new PayrollAccountCodes(fund, expense);
    }

    /// <summary>
    /// The provident-fund account an employee's share sits on. Every employee's share sits on the
    /// company's one fund account; the employee is told apart on the journal line.
    /// </summary>
    public static async Task<string> ForEmployee(IApplicationDbContext db, Guid companyId, Guid employeeId)
    {
        var employed = await db.Employees.AsNoTracking()
            .AnyAsync(e => e.Id == employeeId && e.CompanyId == companyId && !e.IsDeleted);
        if (!employed)
            throw new BusinessRuleViolationException("EmployeeNotFound", "Employee not found.");
        return (await Resolve(db, companyId)).PfFundCode;
    }
}

/// <summary>Keeps a subsidiary book in step with its general-ledger account.</summary>
public static class SubsidiaryReconciler
{
    /// <summary>
    /// Compares the provident-fund account's balance in the books, as at <paramref name="asOf"/>,
    /// with the employees' provident-fund balances on it, and refuses to go on when they differ: a
    /// posting on a book that is out of step would hide the difference. No account (no balance yet)
    /// has nothing to compare.
    /// </summary>
    public static async Task ReconcileAsync(
        IApplicationDbContext db, IAccountingService accounting, Guid? accountId, DateTime asOf,
        string userId, CancellationToken ct)
    {
        if (accountId is not { } id) return;
        var account = await db.ChartOfAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null) return;

        var until = asOf.Date.AddDays(1);
        var ledger = await db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == id && !l.IsDeleted && !l.JournalEntry.IsDeleted
                        && l.JournalEntry.EntryDate < until)
            .SumAsync(l => l.CreditAmount - l.DebitAmount, ct);
        var book = (await accounting.GetPfBalancesAsync(account.CompanyId, ct, asOf))
            .Where(b => b.AccountId == id)
            .Sum(b => b.Balance);

        if (Math.Round(ledger - book, 2) != 0)
            throw new BusinessRuleViolationException("PfOutOfStep", 
                $"{account.Code} {account.Name} stands at {ledger:N2} in the books but the employees' " +
                $"provident-fund balances on it come to {book:N2}. Reconcile them before posting " +
                $"(checked for {userId}).");
    }
}

/// <summary>A journal posted through <see cref="PostingGuard"/>: its id and document number.</summary>
public sealed record GuardedPosting(Guid EntryId, string DocumentNumber);

/// <summary>Posts a journal only when it balances, under the next number of its series.</summary>
public static class PostingGuard
{
    /// <summary>
    /// Throws <see cref="BusinessRuleViolationException"/> when the lines are empty, carry a negative amount, or
    /// their debits and credits differ; otherwise numbers the document and posts it.
    /// </summary>
    public static async Task<GuardedPosting> PostBalancedAsync(
        IAccountingService accounting, Guid companyId, DateTime date, JournalEntryType type,
        NarrationBuilder narration, NumberingHead numbering, OracPurpose purpose,
        IApplicationDbContext db, IDeviceService device, ICurrentUserService currentUser,
        IReadOnlyList<JournalLineRequest> lines, CancellationToken ct)
    {
        if (lines.Count == 0)
            throw new BusinessRuleViolationException("NothingToPost", "There is nothing to post.");
        if (lines.Any(l => l.DebitAmount < 0 || l.CreditAmount < 0))
            throw new BusinessRuleViolationException("NegativeLine", "A journal line cannot carry a negative amount.");
        var debits = lines.Sum(l => l.DebitAmount);
        var credits = lines.Sum(l => l.CreditAmount);
        if (debits <= 0 || debits != credits)
            throw new BusinessRuleViolationException("Unbalanced", $"The journal does not balance: debits {debits:N2}, credits {credits:N2}.");

        var reference = purpose switch
        {
            OracPurpose.PostPf => DocumentReferenceType.ProvidentFundPayout,
            _ => throw new BusinessRuleViolationException("UnknownPurpose", $"Unknown posting purpose {purpose}."),
        };
        var documentNumber = await numbering.NextAsync(db, companyId, reference, ct);
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username ?? device.DeviceId;

        var entryId = await accounting.PostJournalEntryAsync(
            companyId, date, type, narration.Build(), lines, reference, null, documentNumber, userId, ct);
        return new GuardedPosting(entryId, documentNumber);
    }
}

/// <summary>Builds a journal's narration: the document head, then the person it is for.</summary>
public sealed class NarrationBuilder(string head)
{
    private string? _name;

    /// <summary>Names the person the entry is for.</summary>
    public NarrationBuilder WithName(string? name)
    {
        _name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        return this;
    }

    /// <summary>"PFC — Ali Raza", or the head alone when no one is named.</summary>
    public string Build() => _name is null ? head : $"{head} — {_name}";

    public override string ToString() => Build();
}

/// <summary>
/// A document-number series: the prefix, an optional branch part, and whether it counts across the
/// whole company.
/// </summary>
public sealed record NumberingHead(string Prefix, string? Branch, string Scope)
{
    /// <summary>One series for the whole company.</summary>
    public const string CompanyWide = "company";

    /// <summary>
    /// The next number: the prefix (and branch), then one more than the journals the company already
    /// holds for this kind of document, e.g. PFC-00004.
    /// </summary>
    public async Task<string> NextAsync(
        IApplicationDbContext db, Guid companyId, DocumentReferenceType reference, CancellationToken ct)
    {
        var head = string.IsNullOrWhiteSpace(Branch) ? Prefix : $"{Prefix}-{Branch.Trim()}";
        var taken = await db.JournalEntries.AsNoTracking()
            .CountAsync(e => e.CompanyId == companyId && e.ReferenceType == reference
                             && e.ReferenceNumber != null && e.ReferenceNumber.StartsWith(head + "-"), ct);
        return $"{head}-{taken + 1:D5}";
    }
}

/// <summary>Filters over the chart of accounts.</summary>
public static class ChartOfAccountQueries
{
    /// <summary>Accounts a posting may use: live, active and not a group.</summary>
    public static IQueryable<ChartOfAccount> IsUsable(this IQueryable<ChartOfAccount> accounts) =>
        accounts.Where(a => !a.IsDeleted && a.IsActive && !a.IsGroup);
}
