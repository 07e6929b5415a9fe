/*
 * Posts a draft payroll run as a single journal entry and records each employee's payment. After
 * the permission and company checks, it loads the draft run and recalculates its lines from the
 * stored inputs. It stops if any line reports a problem or if nothing is paid. It then builds the
 * journal lines: salary expense grouped by account, then deductions, income tax, EOBI, provident
 * fund, net pay and gratuity. These go to the accounting service. Once the entry is posted, it
 * creates one salary payment per paid line, links the gratuity entries, stores the updated lines
 * and marks the run posted, all in a second save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Pays the salaries.  The net pay leaves the chosen account, or is owed on salaries payable when none
/// is chosen, and every paid employee gets a salary payment record, so their ledger shows it.
/// </summary>
public sealed class PostPayrollRunCommandHandler : IRequestHandler<PostPayrollRunCommand, Result<PayrollRunDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public PostPayrollRunCommandHandler(
        IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<PayrollRunDto>> Handle(PostPayrollRunCommand request, CancellationToken ct)
    {
        // Permission is checked before the company is resolved, so a user who lacks the permission
        // gets the denial message even when no company is set.
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "pay salaries") is { } denied)
        {
            return Result.Failure<PayrollRunDto>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<PayrollRunDto>();
        }

        // The lookup is filtered by company and by not-deleted, so a run belonging to another
        // company is reported as not found.
        var run = await _db.PayrollRuns.FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId && !r.IsDeleted, ct);

        if (run is null)
        {
            return Result.Failure<PayrollRunDto>("Payroll run not found.");
        }

        // Only a Draft run can be posted; every other status gets the same "posted already"
        // message.
        if (run.Status is not PayrollRunStatus.Draft)
        {
            return Result.Failure<PayrollRunDto>("This payroll is posted already.");
        }

        // The sheet confirmed is the sheet paid.  Work it out once more rather than trust the figures
        // stored while the sheet was on screen.
        var lines = await PayrollRunStore.WorkAsync(
            _db, companyId, run.Month, PayrollRunStore.Parse(run.LinesJson).Select(l => l.Input).ToList(), ct);

        // The first line with a problem blocks the whole run, and the message is prefixed with
        // that employee's name.
        var blocked = lines.FirstOrDefault(l => l.Problem is not null);
        if (blocked is not null)
        {
            return Result.Failure<PayrollRunDto>($"{blocked.Name}: {blocked.Problem}");
        }

        // Unpaid lines stay in the run but produce no journal lines and no salary payment.
        var paid = lines.Where(l => l.IsPaid).ToList();
        if (paid.Count is 0)
        {
            return Result.Failure<PayrollRunDto>("There is nothing to pay in this payroll.");
        }

        // The user id is preferred, and the username is used only when there is no id.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var date = request.PaymentDate.Date;
        // This one total is used both for the cash check and for the net salaries credit.
        var total = paid.Sum(l => l.Net);

        await _accounting.EnsureDefaultAccountsAsync(companyId, by, ct);

        // Money paid from a bank or cash account must be there on the day; without one the net pay
        // is owed on salaries payable.
        string paidFrom;
        if (run.PaidFromAccountId is { } fromId)
        {
            // The chosen account must still be among the eligible bank or cash accounts; otherwise
            // the user is asked to pick another one.
            var accounts = await BankAccounts.GetEligibleAsync(_db, companyId, ct);
            var account = accounts.FirstOrDefault(a => a.Id == fromId);
            if (account is null)
            {
                return Result.Failure<PayrollRunDto>("The account this payroll is paid from is gone. Pick another and save.");
            }

            // A non-null result is the reason the account cannot cover the total on that date.
            var moneyOut = await CashGuard.CheckAsync(_db, companyId, date, [(account.Code, total)], ct);
            if (moneyOut is not null)
            {
                return Result.Failure<PayrollRunDto>(moneyOut);
            }

            paidFrom = account.Code;
        }
        else
        {
            paidFrom = await PayrollAccounts.EnsureAsync(
                _db, companyId, "Salaries Payable", "2101",
                AccountType.Liability, _device.DeviceId, by, ct);
        }

        var month = $"{run.Month:MMMM yyyy}";
        var description = $"Payroll {month} ({run.Number})";
        // Keys ignore case, so account codes that differ only in case are added together into one
        // debit.
        var expense = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var deductions = new List<JournalLineRequest>();

        foreach (var l in paid)
        {
            // Basic pay plus fixed allowances minus salary cuts; for example, 50,000 + 5,000 −
            // 2,000 adds 53,000 to 6101001.
            Expense("6101001", l.Basic + l.FixedAllowances - l.SalaryCuts);

            foreach (var item in l.Items.Where(i => i.IsAllowance))
            {
                // Allowance items with no account code of their own fall back to the main salary
                // expense account.
                Expense(item.AccountCode ?? "6101001", item.Amount);
            }

            // Deductions other than those that touch tax, such as recoveries, go to their own accounts.
            foreach (var item in l.Items.Where(i => !i.IsAllowance && !i.AffectsTax))
            {
                // Each of these deductions becomes its own credit line per employee and per item,
                // and is not merged by account.
                deductions.Add(new JournalLineRequest(
                    StandardChartOfAccounts.Current(item.AccountCode ?? "2101004"), 0, item.Amount,
                    $"{item.Name} — {l.Name} ({month})"));
            }
        }

        // Zero totals are dropped, and a negative total becomes a credit of its absolute value;
        // for example, −1,500 becomes a credit of 1,500.
        var entryLines = expense.Where(x => x.Value != 0).Select(x => x.Value > 0
            ? new JournalLineRequest(x.Key, x.Value, 0, description)
            : new JournalLineRequest(x.Key, 0, -x.Value, description)).ToList();
        entryLines.AddRange(deductions);

        // Income tax withheld from all paid lines is credited as a single line.
        var tax = paid.Sum(l => l.IncomeTax);
        if (tax > 0)
        {
            var payable = await WhtAccounts.EnsureAsync(_db, companyId, "149", _device.DeviceId, by, ct);
            entryLines.Add(new JournalLineRequest(payable, 0, tax, $"Income tax u/s 149 — {description}"));
        }

        var employee = paid.Sum(l => l.EobiEmployee);
        var employer = paid.Sum(l => l.EobiEmployer);
        // Both EOBI shares are credited to one payable line, and the employer share is also
        // debited as an expense. For example, employee 370 and employer 1,850 give a credit of
        // 2,220 and a debit of 1,850.
        if (employee + employer > 0)
        {
            var fund = await PayrollAccounts.EnsureAsync(
                _db, companyId, "EOBI Payable", "2101", AccountType.Liability, _device.DeviceId, by, ct);
            entryLines.Add(new JournalLineRequest(fund, 0, employee + employer, $"EOBI — {description}"));

            if (employer > 0)
            {
                var cost = await PayrollAccounts.EnsureAsync(
                    _db, companyId, "EOBI Contribution (employer)", "6101", AccountType.Expense, _device.DeviceId, by, ct);
                entryLines.Add(new JournalLineRequest(cost, employer, 0, $"EOBI employer's share — {description}"));
            }
        }

        // The provident fund, like EOBI: the employee's share is deducted from pay, and the
        // company's own share is an expense of the company.
        var pfEmployee = paid.Sum(l => l.PfEmployee);
        var pfEmployer = paid.Sum(l => l.PfEmployer);
        if (pfEmployee + pfEmployer > 0)
        {
            // Company options are loaded here only when there is provident fund to post, and they
            // are loaded again below for gratuity.
            var pfOptions = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Payroll;
            var pfFund = await PayrollAccounts.EnsurePfAsync(_db, companyId, pfOptions, _device.DeviceId, by, ct);
            entryLines.Add(new JournalLineRequest(pfFund, 0, pfEmployee + pfEmployer, $"Provident fund — {description}"));

            if (pfEmployer > 0)
            {
                var cost = await PayrollAccounts.EnsureAsync(
                    _db, companyId, "Provident Fund Contribution (company)", "6101", AccountType.Expense, _device.DeviceId, by, ct);
                entryLines.Add(new JournalLineRequest(cost, pfEmployer, 0, $"Provident fund company's share — {description}"));
            }
        }

        // Net pay leaves the chosen account, or is owed on salaries payable.
        if (total > 0)
        {
            // When the net total is zero, no net pay line is added.
            entryLines.Add(new JournalLineRequest(paidFrom, 0, total, $"Net salaries — {description}"));
        }

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        // The gratuity lines join this entry; its entries are returned separately so they can be
        // linked to the entry after it is posted.
        var (gratuityLines, gratuityEntries) = await GratuityPosting.ForPayrollAsync(
            _db, companyId, options, run.Month, paid, description, _device.DeviceId, by, ct);
        entryLines.AddRange(gratuityLines);

        // Saving here stores any accounts created above before the entry refers to them. If
        // posting then fails, those accounts stay saved and the run stays a draft.
        await _db.SaveChangesAsync(by, ct);

        Guid entryId;
        try
        {
            // With no chosen account the entry is Automatic; with one it is a Payment.
            entryId = await _accounting.PostJournalEntryAsync(
                companyId,
                date,
                run.PaidFromAccountId is null ? JournalEntryType.Automatic : JournalEntryType.Payment,
                description,
                entryLines,
                DocumentReferenceType.Payroll,
                run.Id,
                run.Number,
                by,
                ct);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            // Only domain and invalid-operation errors become a failure result; any other
            // exception propagates.
            return Result.Failure<PayrollRunDto>(ex.Message);
        }

        // One salary payment per paid employee.
        var payments = await _db.SalaryPayments.IgnoreQueryFilters().CountAsync(p => p.CompanyId == companyId, ct);
        var updated = new List<PayrollLine>();

        foreach (var l in lines)
        {
            // Unpaid lines are kept unchanged so that the stored run still holds every line.
            if (!l.IsPaid)
            {
                updated.Add(l);
                continue;
            }

            // The deduction figure is income tax, the employee's EOBI and provident fund shares,
            // and recoveries; " (bonus)" is added when the line has no salary.
            var payment = new SalaryPayment(
                companyId,
                $"SAL-{run.Month:yyyyMM}-{++payments:D5}",
                l.EmployeeId,
                l.Name,
                l.GrossPay,
                l.IncomeTax + l.EobiEmployee + l.PfEmployee + l.Recoveries,
                date,
                $"{run.Month:MMM yyyy}{(l.IncludesSalary ? "" : " (bonus)")}",
                _device.DeviceId,
                by);

            // Only the allowances beyond the fixed ones are passed as allowances.
            payment.SetBreakdown(run.Month, l.IncludesSalary, l.Allowances - l.FixedAllowances, l.IncomeTax, l.EobiEmployee, l.EobiEmployer, l.Recoveries, by);
            payment.SetRunDetails(run.Id, PayItems.LinesJson(PayrollCalculator.SlipLines(l)), l.UnpaidDays, l.Taxable, by);
            payment.SetProvidentFund(l.PfEmployee, l.PfEmployer, by);

            payment.SetJournalEntry(entryId, by);
            _db.SalaryPayments.Add(payment);

            // The stored line is a copy that carries the new payment's id.
            updated.Add(l with { SalaryPaymentId = payment.Id });
        }

        foreach (var entry in gratuityEntries)
        {
            // Each gratuity entry is tied to this run and to the posted journal entry.
            entry.Link(run.Id, null, entryId, by);
            _db.GratuityEntries.Add(entry);
        }

        // Storing the lines and marking the run posted are both saved by the single save that
        // follows.
        PayrollRunStore.Store(run, date, run.PaidFromAccountId, run.Notes, updated, by);
        run.MarkPosted(entryId, by);
        await _db.SaveChangesAsync(by, ct);

        // The result is built from the updated lines, so it includes the salary payment ids.
        return Result.Success(await PayrollRunStore.ToDtoAsync(_db, run, updated, ct));

        // Adds the amount to the running total for that account code, starting from zero; negative
        // amounts reduce the total.
        void Expense(string code, decimal amount)
        {
            expense[code] = expense.GetValueOrDefault(code) + amount;
        }
    }
}
