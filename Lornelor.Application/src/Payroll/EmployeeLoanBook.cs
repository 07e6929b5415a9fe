using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Models;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The employee-loan book: each employee's advance and loan, what was granted, what came back
/// (HR's restatements and the instalments recovered through repayment vouchers) and the
/// current monthly instalment.
/// </summary>
public static class EmployeeLoanBook
{
    // One repayment voucher's recovery: which instalment it credited (the advance or the loan)
    // and what it charged.
    internal sealed record Recovery(
        Guid PaymentId,
        Guid EmployeeId,
        string DocumentNumber,
        DateTime PaymentDate,
        DateTime Month,
        DateTime CreatedOn,
        decimal Advance,
        decimal Loan);

    // The repayments our vouchers credited to loan instalments.
    internal static async Task<List<Recovery>> RecoveriesAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Guid>? employeeIds,
        CancellationToken ct)
    {
        // Payments not yet journalled are counted only when a set of employees is given; with no
        // set they are left out.
        var rows = await db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.ItemsJson != null
                      && (employeeIds == null || employeeIds.Contains(p.EmployeeId))
                      && (employeeIds != null || p.JournalEntryId != null))
            .Select(p => new { p.Id, p.EmployeeId, p.DocumentNumber, p.PaymentDate, p.PeriodMonth, p.CreatedOn, p.ItemsJson })
            .ToListAsync(ct);

        // Vouchers that recover neither an advance nor a loan instalment (sum zero or less) are
        // dropped.
        return rows.Select(r =>
        {
            var lines = PayItems.ParseLines(r.ItemsJson);
            return new Recovery(
                r.Id, r.EmployeeId, r.DocumentNumber, r.PaymentDate, r.PeriodMonth ?? r.PaymentDate, r.CreatedOn, // the period, not the date paid
                Advance: lines.Where(l => l.ItemId == PayItems.AdvanceRecoveryId).Sum(l => l.Amount),
                Loan: lines.Where(l => l.ItemId == PayItems.LoanInstalmentId).Sum(l => l.Amount));
        }).Where(r => r.Advance + r.Loan > 0).ToList();
    }

    /// <summary>Every employee's current standing per loan kind.</summary>
    public static async Task<IReadOnlyList<EmployeeLoanBalanceDto>> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Guid>? employeeIds,
        CancellationToken ct)
    {
        var entries = await db.EmployeeLoans.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted &&
                        (employeeIds == null || employeeIds.Contains(l.EmployeeId)))
            .ToListAsync(ct);
        var recoveries = await RecoveriesAsync(db, companyId, employeeIds, ct);

        // Employees are taken from both entries and recoveries, so someone with recoveries but no
        // loan entries still gets a row.
        var ids = entries.Select(e => e.EmployeeId).Concat(recoveries.Select(r => r.EmployeeId))
            .Distinct().ToList();
        // Returns early so an empty set never reaches the employee query.
        if (ids.Count == 0) return Array.Empty<EmployeeLoanBalanceDto>();

        var people = await db.Employees.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.Code, e.Name, e.IsActive })
            .ToListAsync(ct);

        return people.Select(e =>
        {
            var mine = entries.Where(x => x.EmployeeId == e.Id).ToList();
            var paid = recoveries.Where(r => r.EmployeeId == e.Id).ToList();
            // Reversals, repayments and recoveries are kept out of the granted amount and counted
            // as repaid instead. For example, granted 1000, a 200 reversal and 300 recovered gives
            // granted 1000 and repaid 500.
            static bool Back(EmployeeLoanEntry entry) =>
                entry is EmployeeLoanEntry.Reversal or EmployeeLoanEntry.In or EmployeeLoanEntry.Recovery;
            decimal Sum(EmployeeLoanKind k) =>
                mine.Where(x => x.Kind == k && !Back(x.Entry)).Sum(x => x.Amount);
            decimal Restated(EmployeeLoanKind k) =>
                mine.Where(x => x.Kind == k && Back(x.Entry)).Sum(x => x.Amount);

            // The instalment comes from the latest entry that gave money, by Date, then CreatedOn.
            // It is 0 when that kind has no such entry.
            decimal Instalment(EmployeeLoanKind k) =>
                mine.Where(x => x.Kind == k && !Back(x.Entry))
                    .OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedOn)
                    .Select(x => x.MonthlyInstalment).FirstOrDefault();

            return new EmployeeLoanBalanceDto(
                e.Id, e.Code, e.Name, e.IsActive,
                Sum(EmployeeLoanKind.Advance), Restated(EmployeeLoanKind.Advance) + paid.Sum(r => r.Advance),
                Sum(EmployeeLoanKind.Loan), Restated(EmployeeLoanKind.Loan) + paid.Sum(r => r.Loan),
                Instalment(EmployeeLoanKind.Advance), Instalment(EmployeeLoanKind.Loan));
        }).OrderByDescending(b => b.IsActive).ThenBy(b => b.Code).ToList();
    }
}
