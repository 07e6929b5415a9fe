/*
 * Works out a departing employee's final settlement as a list of proposed lines, and lists the
 * settlements already stored for the current company. The draft handler gets the company from
 * TenantScope and passes it to SettlementDrafts.WorkAsync. That method loads the employee, the
 * company options and the leave, gratuity, provident fund and loan books, then builds addition and
 * deduction lines without writing anything. The list handler reads stored settlements and turns
 * each row's serialized lines back into SettlementLine objects.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

public sealed record FinalSettlementDto(
    Guid Id, string DocumentNumber, Guid EmployeeId, string EmployeeName,
    DateTime LeavingDate, DateTime PaymentDate, string Reason,
    IReadOnlyList<SettlementLine> Lines, decimal NetPay, string? Notes)
{
    /// <summary>
    /// Additions and Deductions split the lines on IsDeduction and sum them, while NetPay is
    /// carried as given and is not derived from these sums.
    /// </summary>
    public decimal Additions => Lines.Where(l => !l.IsDeduction).Sum(l => l.Amount);

    public decimal Deductions => Lines.Where(l => l.IsDeduction).Sum(l => l.Amount);
}

public sealed record SettlementAmount(string Key, decimal Amount);

/// <summary>What is owed at exit - salary, leave, gratuity, provident fund -
/// less what is held back.</summary>
internal static class SettlementDrafts
{
    /// <summary>
    /// Returns null when no undeleted employee with this id exists in this company. The draft also
    /// carries leave days, gratuity provided, PF balance and loan balance alongside the lines.
    /// </summary>
    public static async Task<FinalSettlementDraft?> WorkAsync(
        IApplicationDbContext db, Guid companyId, Guid employeeId, DateTime leaving, CancellationToken ct)
    {
        var employee = await db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == employeeId && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (employee is null) return null;

        var all = await CompanyOptions.LoadAsync(db, companyId, ct);
        var lines = new List<SettlementLine>();

        // Dropping the time part keeps the day count whole, and month, the first of the leaving
        // month, is the key matched against PeriodMonth.
        leaving = leaving.Date;
        var month = new DateTime(leaving.Year, leaving.Month, 1);

        // A month counts as paid only when a salary-bearing payment for it has been posted to a
        // journal. In that case the salary line is zero.
        var paid = await db.SalaryPayments.AsNoTracking().AnyAsync(p =>
            p.CompanyId == companyId && p.EmployeeId == employee.Id && !p.IsDeleted &&
            p.JournalEntryId != null && p.IncludesSalary && p.PeriodMonth == month, ct);

        var salaryBasis = employee.BasicSalary + employee.MonthlyAllowances;
        var days = DateTime.DaysInMonth(leaving.Year, leaving.Month);
        // Pro rata example: 30,000 basic plus 6,000 allowances gives 36,000, and leaving on 10
        // April (30 days) gives 36,000 / 30 × 10 = 12,000, rounded to whole units away from zero.
        lines.Add(new(
            "salary",
            $"Salary for {leaving:MMMM yyyy}",
            paid ? 0 : Math.Round(salaryBasis / days * leaving.Day, 0, MidpointRounding.AwayFromZero),
            false,
            paid
                ? "The month's salary is paid already."
                : $"{leaving.Day} of {days} days of {salaryBasis:N0} (basic and allowances).",
            Proposed: true));

        // Leave encashment - balance as on the leaving date.
        decimal leaveDays = 0;
        if (all.Features.Leave)
        {
            // Single requires exactly one balance entry for the one employee asked for. Only
            // encashable types count, and negative balances count as zero.
            var balance = (await LeaveBook.LoadAsync(db, companyId, all.Payroll.Leave, leaving, [employee.Id], ct)).Single();
            leaveDays = balance.Types.Where(t => t.Encashable).Sum(t => Math.Max(0, t.Balance));
            // The day rate uses basic pay only, over a fixed 30 days whatever the month's length,
            // so 30,000 basic with 12.5 days gives 12,500.
            var perDay = employee.BasicSalary / 30m;
            lines.Add(new("leave", "Leave encashment",
                Math.Round(leaveDays * perDay, 0, MidpointRounding.AwayFromZero), false,
                $"{leaveDays:0.#} day(s) unused at {perDay:N0} a day (basic ÷ 30).", Proposed: true));
        }

        // Gratuity.
        decimal provided = 0;
        if (all.Features.Gratuity)
        {
            // With no gratuity row, the amount and provided are both zero, and the note asks for a
            // joining date.
            var grat = (await GratuityBook.LoadAsync(db, companyId, all.Payroll.Gratuity, leaving, [employee.Id], ct)).FirstOrDefault();
            provided = grat?.Provided ?? 0;
            lines.Add(new(
                "gratuity",
                "Gratuity",
                grat?.Payable ?? 0,
                false,
                grat is null || employee.JoinedOn is null
                    ? "Enter the joining date to work out gratuity."
                    : grat.ServiceYears < all.Payroll.Gratuity.MinYears
                        ? $"{grat.ServiceYears:0.##} years' service: under the {all.Payroll.Gratuity.MinYears:0.#} needed."
                        : $"{grat.CountedYears:0} year(s) × {all.Payroll.Gratuity.DaysPerYear:0.#} days of {grat.MonthlyBasis:N0}; provided {provided:N0}.",
                Proposed: true));
        }

        // Provident fund.
        var pf = (await GetProvidentFundBookQueryHandler.LoadAsync(db, companyId, ct)).FirstOrDefault(r => r.EmployeeId == employee.Id);
        // A PF line appears only for a positive balance. When the fund is held in trust, the line
        // shows zero and is not proposed, since the trust pays it.
        var pfBalance = pf?.Balance ?? 0;
        if (pfBalance > 0)
            lines.Add(all.Payroll.PfHeldInTrust
                ? new SettlementLine("pf", "Provident fund", 0, false, $"Balance {pfBalance:N0} is paid by the PF trust.", Proposed: false)
                : new SettlementLine("pf", "Provident fund", pfBalance, false, $"Own share {pf!.BalanceEmployee:N0}, company's {pf.BalanceEmployer:N0}.", Proposed: true));

        // This line and the zero-amount deduction lines below are placeholders to be filled in on
        // screen.
        lines.Add(new("other-add", "Other additions (bonus, arrears …)", 0, false, Proposed: true));

        // What he still owes - recovered out of his final pay.
        var loans = (await EmployeeLoanBook.LoadAsync(db, companyId, [employee.Id], ct)).FirstOrDefault();
        var outstanding = loans?.Balance ?? 0;
        // The whole outstanding loan balance is proposed as a deduction.
        if (outstanding > 0)
            lines.Add(new("advances", "Advances and loans recovered", outstanding, true,
                $"Still owed {outstanding:N0}.", Proposed: true));

        lines.Add(new("notice", "Notice period not served", 0, true, "Days not served × a day's pay.", Proposed: true));
        lines.Add(new("tax", "Income tax (u/s 149)", 0, true, Proposed: true));
        lines.Add(new("other-deduct", "Other deductions", 0, true, Proposed: true));

        return new FinalSettlementDraft(
            employee.Id, employee.Code, employee.Name, employee.JoinedOn, leaving,
            lines, leaveDays, provided, pfBalance, outstanding, all.Payroll.PfHeldInTrust);
    }
}

/// <summary>The settlement, for the screen. Worked here, not posted.</summary>
public sealed record GetFinalSettlementDraftQuery(Guid EmployeeId, DateTime LeavingDate)
    : IRequest<Result<FinalSettlementDraft>>;

/// <summary>
/// Any failure from SettlementDrafts, which returns null, is reported as a missing employee.
/// </summary>
public sealed class GetFinalSettlementDraftQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetFinalSettlementDraftQuery, Result<FinalSettlementDraft>>
{
    public async Task<Result<FinalSettlementDraft>> Handle(GetFinalSettlementDraftQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<FinalSettlementDraft>();

        var draft = await SettlementDrafts.WorkAsync(db, companyId, request.EmployeeId, request.LeavingDate, ct);
        return draft is null
            ? Result.Failure<FinalSettlementDraft>("Employee not found.")
            : Result.Success(draft);
    }
}

public sealed record GetFinalSettlementsQuery : IRequest<Result<IReadOnlyList<FinalSettlementDto>>>;

public sealed class GetFinalSettlementsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetFinalSettlementsQuery, Result<IReadOnlyList<FinalSettlementDto>>>
{
    public async Task<Result<IReadOnlyList<FinalSettlementDto>>> Handle(
        GetFinalSettlementsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<FinalSettlementDto>>();

        // Newest payment date first, with creation time breaking ties, also newest first.
        var rows = await db.FinalSettlements
            .AsNoTracking()
            .Where(f => f.CompanyId == companyId && !f.IsDeleted)
            .OrderByDescending(f => f.PaymentDate)
            .ThenByDescending(f => f.CreatedOn)
            .ToListAsync(ct);

        // If LinesJson deserializes to null, the DTO gets an empty line list.
        return Result.Success<IReadOnlyList<FinalSettlementDto>>(rows.Select(f => new FinalSettlementDto(
            f.Id, f.DocumentNumber, f.EmployeeId, f.EmployeeName, f.LeavingDate, f.PaymentDate, f.Reason,
            JsonSerializer.Deserialize<List<SettlementLine>>(f.LinesJson) ?? [], f.NetPay, f.Notes)).ToList());
    }
}
