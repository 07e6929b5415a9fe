using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Infrastructure.Services;

/// <summary>
/// The accounting engine: every posting to the books goes through here as a balanced double entry,
/// numbered per company, with the accounts' running balances moved in the same save.
/// </summary>
public sealed class AccountingService(IApplicationDbContext db, IDeviceService device) : IAccountingService
{
    /// <summary>Prefix of the engine's own entry numbers: JE-00001, JE-00002, … per company.</summary>
    const string EntryPrefix = "JE";

    /// <summary>
    /// Builds the entry, refuses it when debits and credits differ, moves each account's balance and
    /// saves, so the entry can be read back by its id as soon as this returns. Pending changes of the
    /// caller are saved with it, so a caller that saves once after a loop of postings loses nothing.
    /// </summary>
    public async Task<Guid> PostJournalEntryAsync(Guid companyId, DateTime entryDate, JournalEntryType entryType,
        string? description, IReadOnlyList<JournalLineRequest> lines,
        DocumentReferenceType? referenceType, Guid? referenceId, string? referenceNumber,
        string userId, CancellationToken cancellationToken = default)
    {
        var number = await NextEntryNumberAsync(companyId, cancellationToken);
        var entry = new JournalEntry(companyId, number, entryDate, entryType, description ?? string.Empty,
            referenceType, referenceId, referenceNumber, device.DeviceId, userId);

        var posted = new List<(ChartOfAccount Account, JournalEntryLine Line)>();
        // A line with nothing on either side carries nothing to the books.
        foreach (var request in lines.Where(l => l.DebitAmount != 0m || l.CreditAmount != 0m))
        {
            var account = await FindAccountAsync(companyId, request.AccountCode, cancellationToken)
                ?? throw new BusinessRuleViolationException("Account",
                    $"Account {request.AccountCode} is not in this company's chart of accounts.");
            var line = new JournalEntryLine(entry.Id, account.Id, account.Code, account.Name,
                request.DebitAmount, request.CreditAmount, request.Description, device.DeviceId, userId,
                request.CostCentreId);
            entry.AddLine(line);
            posted.Add((account, line));
        }

        // Refused before anything is added to the context or any balance moves, as a business rule
        // the caller reads (not a fault).
        try { entry.ValidateBalanced(); }
        catch (InvalidOperationException ex) { throw new BusinessRuleViolationException("Journal", ex.Message); }

        foreach (var (account, line) in posted)
            account.ApplyBalance(line.DebitAmount, line.CreditAmount, userId);

        db.JournalEntries.Add(entry);
        db.JournalEntryLines.AddRange(posted.Select(p => p.Line));
        await db.SaveChangesAsync(userId, cancellationToken);
        return entry.Id;
    }

    /// <summary>
    /// Adds every account of the standard chart the company lacks, each under its parent, skipping the
    /// standard accounts the user took out of the chart (the required ones always come back). Nothing
    /// is saved here: the caller's save, or the next posting, writes the new accounts.
    /// </summary>
    public async Task EnsureDefaultAccountsAsync(Guid companyId, string userId, CancellationToken cancellationToken = default)
    {
        var chart = await ChartAsync(companyId, cancellationToken);
        var byCode = new Dictionary<string, ChartOfAccount>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in chart) byCode.TryAdd(account.Code, account);

        var removed = new HashSet<string>(
            await StandardAccountsRemoved.ListAsync(db, companyId, cancellationToken), StringComparer.OrdinalIgnoreCase);

        // The standard chart is in tree order, so a parent is always placed before its children.
        foreach (var standard in StandardChartOfAccounts.All)
        {
            if (byCode.ContainsKey(standard.Code)) continue;
            if (removed.Contains(standard.Code) && !ChartRules.IsRequired(standard.Code)) continue;

            var account = new ChartOfAccount(companyId, standard.Code, standard.Name, standard.Type, true,
                device.DeviceId, userId);
            var parentId = standard.ParentCode is { } parentCode && byCode.TryGetValue(parentCode, out var parent)
                ? parent.Id
                : (Guid?)null;
            account.SetPlacement(parentId, standard.IsGroup, userId);
            db.ChartOfAccounts.Add(account);
            byCode[standard.Code] = account;
        }
    }

    public async Task<ChartOfAccountSnapshot> GetAccountByCodeAsync(Guid companyId, string accountCode,
        CancellationToken cancellationToken = default)
    {
        var account = await FindAccountAsync(companyId, accountCode, cancellationToken)
            ?? throw new BusinessRuleViolationException("Account",
                $"Account {accountCode} is not in this company's chart of accounts.");
        return ChartOfAccountSnapshot.From(account);
    }

    /// <summary>The company's financial year holding the date (the latest starting one, should two overlap).</summary>
    public async Task<AccountingPeriodState?> GetPeriodForAsync(Guid companyId, DateTime date,
        CancellationToken cancellationToken = default)
    {
        var day = date.Date;
        var year = await db.FinancialYears.IgnoreQueryFilters().AsNoTracking()
            .Where(y => y.CompanyId == companyId && !y.IsDeleted && y.StartDate <= day && y.EndDate >= day)
            .OrderByDescending(y => y.StartDate)
            .FirstOrDefaultAsync(cancellationToken);
        return year is null
            ? null
            : new AccountingPeriodState(year.Id, year.Name, year.StartDate, year.EndDate,
                year.Status == FinancialYearStatus.Closed, year.Status == FinancialYearStatus.Locked);
    }

    /// <summary>
    /// Each employee's provident-fund balance on the company's PF account (held in trust or outside
    /// it, as the payroll settings say): the opening brought forward, plus the shares of salary
    /// payments that reached the books, less what was paid out, up to <paramref name="asOf"/>.
    /// Empty while the company has no PF account.
    /// </summary>
    public async Task<IReadOnlyList<ProvidentFundBalance>> GetPfBalancesAsync(Guid companyId,
        CancellationToken cancellationToken = default, DateTime? asOf = null)
    {
        var options = await CompanyOptions.LoadAsync(db, companyId, cancellationToken);
        string[] names = options.Payroll.PfHeldInTrust
            ? [PayrollAccounts.PfTrustPayable, PayrollAccounts.PfFund]
            : [PayrollAccounts.PfFund, PayrollAccounts.PfTrustPayable];
        var chart = (await ChartAsync(companyId, cancellationToken)).Where(a => !a.IsGroup).ToList();
        var account = names
            .Select(n => chart.FirstOrDefault(a => string.Equals(a.Name, n, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(a => a is not null);
        if (account is null) return [];

        var until = asOf?.Date.AddDays(1) ?? DateTime.MaxValue;
        var employees = await db.Employees.IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .ToListAsync(cancellationToken);
        var added = await db.SalaryPayments.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.JournalEntryId != null
                && p.PaymentDate < until && (p.PfEmployee > 0 || p.PfEmployer > 0))
            .GroupBy(p => p.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Amount = g.Sum(p => p.PfEmployee + p.PfEmployer) })
            .ToDictionaryAsync(x => x.EmployeeId, x => x.Amount, cancellationToken);
        var paid = await db.ProvidentFundPayouts.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.CompanyId == companyId && !o.IsDeleted && o.PaymentDate < until)
            .GroupBy(o => o.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Amount = g.Sum(o => o.EmployeeShare + o.EmployerShare) })
            .ToDictionaryAsync(x => x.EmployeeId, x => x.Amount, cancellationToken);

        return employees
            .Select(e =>
            {
                // The opening counts from its own date; one with no date was there from the start.
                var opening = e.PfOpeningDate is null || e.PfOpeningDate < until
                    ? e.PfOpeningEmployee + e.PfOpeningEmployer
                    : 0m;
                var balance = opening + added.GetValueOrDefault(e.Id) - paid.GetValueOrDefault(e.Id);
                return (Employee: e, Balance: balance);
            })
            .Where(x => x.Employee.PfApplies || x.Balance != 0m)
            .Select(x => new ProvidentFundBalance(x.Employee.Id, account.Id, account.Code, account.Name, x.Balance))
            .ToList();
    }

    /// <summary>
    /// The company's live accounts, the ones added earlier in this unit of work included (an account
    /// a caller has just created is posted to before it is saved).
    /// </summary>
    async Task<List<ChartOfAccount>> ChartAsync(Guid companyId, CancellationToken ct)
    {
        await db.ChartOfAccounts.IgnoreQueryFilters()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .LoadAsync(ct);
        return db.ChartOfAccounts.Local.Where(a => a.CompanyId == companyId && !a.IsDeleted).ToList();
    }

    async Task<ChartOfAccount?> FindAccountAsync(Guid companyId, string accountCode, CancellationToken ct)
    {
        var code = accountCode.Trim();
        return db.ChartOfAccounts.Local.FirstOrDefault(a => a.CompanyId == companyId && !a.IsDeleted
                   && a.Code == code)
               ?? await db.ChartOfAccounts.IgnoreQueryFilters()
                   .FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted && a.Code == code, ct);
    }

    /// <summary>
    /// One past however many entries the company has (deleted ones counted, so their numbers are not
    /// handed out again), moving on past any number already taken.
    /// </summary>
    async Task<string> NextEntryNumberAsync(Guid companyId, CancellationToken ct)
    {
        var next = await db.JournalEntries.IgnoreQueryFilters().CountAsync(e => e.CompanyId == companyId, ct) + 1;
        while (true)
        {
            var number = $"{EntryPrefix}-{next:D5}";
            if (!await db.JournalEntries.IgnoreQueryFilters()
                    .AnyAsync(e => e.CompanyId == companyId && e.EntryNumber == number, ct)
                && db.JournalEntries.Local.All(e => e.CompanyId != companyId || e.EntryNumber != number))
                return number;
            next++;
        }
    }
}
