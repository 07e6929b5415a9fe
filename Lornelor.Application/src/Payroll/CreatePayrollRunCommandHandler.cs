using MediatR;
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Works out a month's pay for every active employee — the standing pay items they each receive plus any advance
/// or loan recovery due this month — and stores the result as a draft payroll run.
/// </summary>
public sealed class CreatePayrollRunCommandHandler(
    IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device, IDateTimeProvider clock)
    : IRequestHandler<CreatePayrollRunCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(CreatePayrollRunCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, "CanManageCompany", "run the payroll");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // Any day of a month becomes its first day, so the draft lookup, the run count and the
        // stored run all match on the same value.
        var month = new DateTime(request.Month.Year, request.Month.Month, 1);

        // A month already holding a draft run returns that run.
        var exists = await db.PayrollRuns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.Status == PayrollRunStatus.Draft && r.Month == month)
            .Select(r => (Guid?)r.Id).FirstOrDefaultAsync(ct);
        // An existing draft is returned as it stands, without working out its lines again, so pay
        // changes made since it was created are not picked up here.
        if (exists is not null) return Result.Success(exists.Value);

        var employees = await db.Employees.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.IsActive)
            .OrderBy(e => e.Code).ToListAsync(ct);
        if (employees.Count == 0)
            return Result.Failure<Guid>("Add employees first (Payroll › Employees).");

        // Pay already passed for the month, so it isn't paid twice.
        var history = await PayrollHistory.LoadAsync(db, companyId, employees, month, ct);

        var company = await CompanyOptions.LoadAsync(db, companyId, ct);
        var payroll = company.Payroll;

        // Unpaid leave out of the month's pay — only where the leave feature is on.
        var unpaidLeave = company.Features.Leave
            ? await LeaveBook.UnpaidDaysAsync(db, companyId, payroll.Leave, company.Attendance, month, ct)
            : new Dictionary<Guid, decimal>();

        var items = PayItems.Of(payroll).ToDictionary(i => i.Id);

        // What each employee still owes against an advance or a loan.
        var owed = (await EmployeeLoanBook.LoadAsync(db, companyId, employees.Select(e => e.Id).ToList(), ct))
            .ToDictionary(b => b.EmployeeId);

        var lines = employees.Select(e =>
            {
                var paid = history[e.Id].SalaryPaid;

                // Once his salary is paid, this run does not pay it again: his standing pay items are left out.
                var pay = paid
                    ? new List<PayLine>()
                    : PayItems.ParseStanding(e.PayItemsJson)
                        .Where(s => items.TryGetValue(s.ItemId, out var it) && it.IsActive && s.Amount > 0)
                        .Select(s => PayItems.Line(items[s.ItemId], s.Amount))
                        .ToList();

                // What he owes comes off his pay this month — but only when he is being paid this month.
                if (!paid && owed.TryGetValue(e.Id, out var balance))
                {
                    (Guid id, decimal amount)[] due =
                    [
                        (PayItems.AdvanceRecoveryId, balance.NextAdvanceRecovery),
                        (PayItems.LoanInstalmentId, balance.NextLoanRecovery)
                    ];
                    foreach (var (itemId, amount) in due)
                    {
                        if (amount <= 0) continue;
                        // A recovery whose pay item is missing or inactive is not taken, even when
                        // a balance is owed.
                        if (!items.TryGetValue(itemId, out var recovery) || !recovery.IsActive) continue;
                        // A recovery is skipped when a standing pay item already uses that item
                        // id, so it is never added twice.
                        if (pay.All(l => l.ItemId != itemId)) pay.Add(PayItems.Line(recovery, amount));
                    }
                }

                // Employees already paid still get a line, with no items, no unpaid days and no
                // planned net salary.
                return new PayrollLineInput(
                    e.Id,
                    IncludesSalary: !paid,
                    UnpaidDays: paid ? 0 : unpaidLeave.GetValueOrDefault(e.Id),
                    Items: pay);
            })
            .ToList();

        // This counts deleted and non-draft runs too, so each new run for the month takes the next
        // number: with two earlier runs, this one ends in "-03".
        var count = await db.PayrollRuns.CountAsync(r => r.CompanyId == companyId && r.Month == month, ct);

        // The due date: today when it falls within the payroll month, else the month's last day.
        var today = clock.LocalNow.Date;
        var nextMonth = month.AddMonths(1);
        // The month's last day is the day before the next month's first, so month lengths and leap
        // years need no handling.
        var payDay = today >= month && today <= nextMonth.AddDays(-1) ? today : nextMonth.AddDays(-1);

        // Who runs it: the user's id, else the user name.
        var user = currentUser.UserId?.ToString() is { } u ? u : currentUser.Username;

        var run = new PayrollRun(companyId, $"PR-{month:yyyyMM}-{count + 1:00}", month, payDay, device.DeviceId, user);

        // The default account to pay from: account 1102001 when eligible, else the first eligible one.
        var eligible = await BankAccounts.GetEligibleAsync(db, companyId, ct);
        // Without any eligible account, the run has no paying account.
        var paysFrom = eligible.FirstOrDefault(a => a.Code == "1102001") ?? eligible.FirstOrDefault();

        var stored = await PayrollRunStore.WorkAsync(db, companyId, month, lines, ct);
        PayrollRunStore.Store(run, paymentDate: payDay, paidFrom: paysFrom?.Id, notes: null, stored, user);

        db.PayrollRuns.Add(run);
        await db.SaveChangesAsync(user, ct);

        return Result.Success(run.Id);
    }
}
