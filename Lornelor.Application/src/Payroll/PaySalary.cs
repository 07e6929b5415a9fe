/*
 * Records one employee's salary payment and posts the payroll journal entry that books it. The
 * handler checks permission and the active company, and can rebuild gross and deductions from a
 * monthly tax working. It then validates the amounts, the employee and the paying account, and
 * runs the cash guard on the net. The payment is saved before the journal is posted so the entry
 * can reference its Id, and the journal id is linked back afterwards. If posting throws, the saved
 * payment is soft-deleted; a DomainException becomes a failure result, while any other exception
 * is rethrown.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

public sealed partial record PaySalaryCommand(
    Guid   EmployeeId,
    Guid   PaidFromAccountId,
    decimal GrossAmount,
    decimal Deductions = 0,
    DateTime?  Date = null,
    string? PeriodLabel = null,
    bool WorkOutTax = false,
    DateTime? Month = null,
    decimal Bonus = 0,
    decimal OtherDeductions = 0) : IRequest<Result<PaySalaryResult>>;

public sealed class PaySalaryCommandHandler : IRequestHandler<PaySalaryCommand, Result<PaySalaryResult>>
{
    // A salary is paid by the rule, not per employee — the expense lands on the same account.
    private const string SalariesExpenseCode = "6101001";

    private readonly IApplicationDbContext _context;
    private readonly IAccountingService    _accounting;
    private readonly ICurrentUserService   _currentUser;
    private readonly IDeviceService _deviceService;
    /// <summary>
    /// Supplies the local date used as a default for months and payment dates, and the UTC time
    /// stamped on a payment that is rolled back.
    /// </summary>
    private readonly IDateTimeProvider     _dateTime;

    public PaySalaryCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context     = context;
        _accounting  = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime    = dateTime;
    }

    public async Task<Result<PaySalaryResult>> Handle(PaySalaryCommand request, CancellationToken cancellationToken)
    {
        // A non-null message means the user lacks the permission, so the handler stops before
        // reading any data.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "pay salaries");
        if (denied is not null) return Result.Failure<PaySalaryResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<PaySalaryResult>("No active company for this account. Please sign in again.");

        // Paying out the tax — compute the month, and rebuild the figures from it.
        SalaryWorking? working = null;
        if (request.WorkOutTax)
        {
            // The month falls back from the explicit month to the payment date, then to today's
            // local date, so a working requested with no dates covers the current month.
            var month = request.Month ?? request.Date ?? _dateTime.LocalNow.Date;
            var work  = await SalaryWorkings.ForAsync(_context, request.EmployeeId, month, request.Bonus, request.OtherDeductions, cancellationToken);
            if (work.IsFailure)
                return Result.Failure<PaySalaryResult>(work.Error);

            working = work.Value;
            // A gross of zero or less means nothing is due. If the working includes the salary,
            // the salary is simply unset; otherwise the month's salary was already paid and only a
            // bonus could add to it.
            if (working.Gross <= 0)
                return Result.Failure<PaySalaryResult>(working.IncludesSalary
                    ? "The employee has no salary set."
                    : $"{working.Month:MMMM yyyy} is already paid. Enter a bonus to pay something more for it.");
            if (working.Deductions > working.Gross)
                return Result.Failure<PaySalaryResult>("The deductions are more than the salary.");
        }

        // When a working exists, its figures fully replace the request's GrossAmount and
        // Deductions; otherwise the request's values are used as sent.
        var gross     = working?.Gross     ?? request.GrossAmount;
        var deductions = working?.Deductions ?? request.Deductions;
        if (gross <= 0)
            return Result.Failure<PaySalaryResult>("Gross salary must be greater than zero.");

        // With gross 50000, deductions of 50000 pass and give a net of zero, while deductions of
        // 50001 or -1 fail.
        if (deductions < 0 || deductions > gross)
            return Result.Failure<PaySalaryResult>("Deductions must be between zero and the gross amount.");

        // The employee must belong to the active company and not be soft-deleted, so an Id from
        // another company reads as not found.
        var employee = await _context.Employees.FirstOrDefaultAsync(
            e => e.Id == request.EmployeeId && e.CompanyId == company.Id && !e.IsDeleted, cancellationToken);
        if (employee is null)
            return Result.Failure<PaySalaryResult>("Employee not found.");

        // Only accounts in the eligible list can pay, so any Id outside that list fails with the
        // pick-an-account message.
        var eligible   = await Banking.BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken);
        var paidFrom   = eligible.FirstOrDefault(a => a.Id == request.PaidFromAccountId);
        if (paidFrom is null)
            return Result.Failure<PaySalaryResult>("Pick the cash or bank account the salary is paid from.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The time is dropped, so the document number's month, the payment date and the journal
        // date all use the same day.
        var date   = (request.Date ?? _dateTime.LocalNow).Date;
        var net    = gross - deductions;

        // What the employee actually takes home goes from this account;
        // the deductions stay as a liability until they are paid out.
        var guardMessage = await Accounting.CashGuard.CheckAsync(
            _context, company.Id, date, new List<(string Code, decimal Credit)> { (paidFrom.Code, net) }, cancellationToken);
        // Only the net is checked as a credit against the paying account, since the deductions
        // never leave it.
        if (guardMessage is not null)
            return Result.Failure<PaySalaryResult>(guardMessage);

        // The serial counts the company's payments across all months, and deleted ones are
        // counted too. With 41 payments, the next number is SAL-{yyyyMM of date}-00042.
        var count     = await _context.SalaryPayments.IgnoreQueryFilters().CountAsync(p => p.CompanyId == company.Id, cancellationToken);
        // D5 pads the count to at least five digits, so a count past 99999 makes a longer number
        // rather than wrapping around.
        var docNo     = $"SAL-{date:yyyyMM}-{count + 1:D5}";
        // An explicit label always wins. Otherwise a working yields its month as a short name and
        // year, with " (bonus)" added when the salary itself is not included.
        var period    = request.PeriodLabel ?? (working is null ? null : $"{working.Month:MMM yyyy}{(working.IncludesSalary ? "" : " (bonus)")}");
        var payment = new SalaryPayment(company.Id, docNo, employee.Id, employee.Name, gross, deductions, date, period, _deviceService.DeviceId, userId);
        if (working is not null)
            payment.SetBreakdown(working.Month, working.IncludesSalary, working.Bonus, working.IncomeTax, working.EobiEmployee, working.EobiEmployer, working.OtherDeductions, userId);
        _context.SalaryPayments.Add(payment);
        // Saving here gives the payment the Id that the journal references. A later posting
        // failure marks this row deleted rather than removing it.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Books: salary expense is debited in full; the withheld part moves to the right
        // payable account — income tax to the u/s 149 WHT account, EOBI to its own account,
        // other deductions to Payroll deductions — so each one is remitted on its own, and
        // the employer's EOBI share is booked as its own expense. The net is what the
        // employee takes home, out of the account they were paid from.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        var description = $"Salary {docNo} — {employee.Name}" +
                          (string.IsNullOrWhiteSpace(period) ? string.Empty : $" ({period.Trim()})");

        // The expense debit is the gross and the bank or cash credit is the net, so they differ by
        // the deductions. The lines added below must carry that withheld amount for the entry to
        // balance.
        var lines = new List<JournalLineRequest>
        {
            new(SalariesExpenseCode, gross, 0, description),
            new(paidFrom.Code,       0, net, description),
        };

        if (working is not null)
        {
            if (working.IncomeTax > 0)
            {
                var u149 = await Vouchers.WhtAccounts.EnsureAsync(_context, company.Id, "149",
                    _deviceService.DeviceId, userId, cancellationToken);
                lines.Add(new(u149, 0, working.IncomeTax, $"Income tax u/s 149 — {employee.Name}"));
            }

            // Both EOBI shares go into one payable credit. For example, an employee share of 400
            // and an employer share of 2000 credit 2400 to the payable and debit 2000 to the
            // employer expense, so the employer share does not reduce net pay.
            if (working.EobiEmployee + working.EobiEmployer > 0)
            {
                // Both parties' shares owe to EOBI until it is paid over.
                var eobi = await PayrollAccounts.EnsureAsync(_context, company.Id, "EOBI Payable", "2101",
                    AccountType.Liability, _deviceService.DeviceId, userId, cancellationToken);
                lines.Add(new(eobi, 0, working.EobiEmployee + working.EobiEmployer, $"EOBI — {employee.Name}"));

                if (working.EobiEmployer > 0)
                {
                    var eobiExpense = await PayrollAccounts.EnsureAsync(_context, company.Id, "EOBI Contribution (employer)", "6101",
                        AccountType.Expense, _deviceService.DeviceId, userId, cancellationToken);
                    lines.Add(new(eobiExpense, working.EobiEmployer, 0, $"EOBI employer's share — {employee.Name}"));
                }
            }

            if (working.OtherDeductions > 0)
                lines.Add(new("2101004", 0, working.OtherDeductions, $"Other deductions — {employee.Name}"));

            // Commits pending changes, including any accounts the Ensure calls may have added,
            // before the journal that uses them is posted.
            await _context.SaveChangesAsync(userId, cancellationToken);
        }
        else if (deductions > 0)
        {
            // The whole rule rides on the payroll-deductions account, whatever it is.
            lines.Add(new("2101004", 0, deductions, $"Payroll deductions — {employee.Name}"));
        }

        Guid journalEntryId;
        try
        {
            // The entry is tied to the payment through its Id and document number, so the voucher
            // can be traced from either side.
            journalEntryId = await _accounting.PostJournalEntryAsync(
                company.Id,
                date,
                JournalEntryType.PayrollJournal,
                description,
                lines,
                DocumentReferenceType.PayrollVoucher,
                payment.Id,
                docNo,
                userId: userId,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            // CancellationToken.None makes sure the soft-delete is still written even if the
            // request's token has already been cancelled.
            payment.IsDeleted    = true;
            payment.ModifiedOn   = _dateTime.UtcNow;
            payment.ModifiedBy   = userId;
            await _context.SaveChangesAsync(userId, CancellationToken.None);
            // Domain rule violations return their message as a failure, while any other exception
            // is rethrown only after the payment has been marked deleted.
            if (ex is DomainException)
                return Result.Failure<PaySalaryResult>(ex.Message);
            throw;
        }

        // The journal id is linked only after a successful post, so a payment that has a journal
        // id always has a posted entry.
        payment.SetJournalEntry(journalEntryId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // The result carries the net so the caller can show the take-home amount.
        return Result.Success(new PaySalaryResult(payment.Id, docNo, journalEntryId, net));
    }
}
