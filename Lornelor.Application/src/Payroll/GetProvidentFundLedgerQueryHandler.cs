/*
 * Builds one employee's provident fund ledger for the current company from three sources: an
 * optional opening balance, salary payments that have a journal entry and a positive fund share,
 * and fund payouts entered as negative amounts. The sources are merged into one tuple list and
 * sorted by date, then by creation time. Each line carries the running total of both shares. A
 * missing company scope, or an employee that is not found, is deleted or belongs to another
 * company, returns a failure instead of a list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

public sealed class GetProvidentFundLedgerQueryHandler(
    IApplicationDbContext db)
    : IRequestHandler<GetProvidentFundLedgerQuery, Result<IReadOnlyList<PfLedgerLine>>>
{
    private readonly IApplicationDbContext _db = db;

    public async Task<Result<IReadOnlyList<PfLedgerLine>>> Handle(GetProvidentFundLedgerQuery request, CancellationToken ct)
    {
        // Every query below filters by this company id, so records from other companies never
        // enter the ledger.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PfLedgerLine>>();

        var e = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.EmployeeId && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (e is null)
            return Result.Failure<IReadOnlyList<PfLedgerLine>>("Employee not found.");

        var acc = new List<(DateTime Date, DateTime Created, string Doc, string Narration,
            decimal Emp, decimal Er, Guid? PayoutId)>();

        // The opening entry is left out only when the two opening shares sum to zero. A missing
        // opening date becomes DateTime.MinValue, and its MinValue creation time puts it ahead of
        // later-created entries on the same date.
        if (e.PfOpeningEmployee + e.PfOpeningEmployer != 0)
            acc.Add((e.PfOpeningDate ?? DateTime.MinValue, DateTime.MinValue, "Opening",
                "Balance brought forward (before LORNELOR)",
                e.PfOpeningEmployee, e.PfOpeningEmployer, null));

        var posted = await _db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.EmployeeId == e.Id && !p.IsDeleted
                        && p.JournalEntryId != null
                        && (p.PfEmployee > 0 || p.PfEmployer > 0))
            .Select(p => new
            {
                p.DocumentNumber,
                PaymentDate = p.PaymentDate,
                Month = p.PeriodMonth ?? p.PaymentDate,
                p.PfEmployee,
                p.PfEmployer,
                p.CreatedOn
            })
            .ToListAsync(ct);
        // For salary lines the narration names the period month, or the payment date's month when
        // no period is set.
        acc.AddRange(posted.Select(m => (
            m.PaymentDate, m.CreatedOn, m.DocumentNumber, $"Salary {m.Month:MMMM yyyy}",
            m.PfEmployee, m.PfEmployer, (Guid?)null)));

        var po = await _db.ProvidentFundPayouts.AsNoTracking()
            .Where(o => o.CompanyId == companyId && o.EmployeeId == e.Id && !o.IsDeleted)
            .ToListAsync(ct);
        // Payout shares are negated so they lower the running balance. Only these lines keep an
        // id.
        acc.AddRange(po.Select(o => (
            o.PaymentDate, o.CreatedOn, o.DocumentNumber,
            "Paid out" + (string.IsNullOrWhiteSpace(o.Notes) ? "" : $": {o.Notes}"),
            -o.EmployeeShare, -o.EmployerShare, (Guid?)o.Id)));

        var running = 0m;
        var lines = new List<PfLedgerLine>();
        foreach (var x in acc.OrderBy(x => x.Date).ThenBy(x => x.Created))
        {
            // With an opening of 100 plus 100, then a salary of 50 plus 50, the running totals are
            // 200 and then 300.
            running += x.Emp + x.Er;
            lines.Add(new PfLedgerLine(x.Date, x.Doc, x.Narration, x.Emp, x.Er, running, x.PayoutId));
        }

        return Result.Success<IReadOnlyList<PfLedgerLine>>(lines);
    }
}
