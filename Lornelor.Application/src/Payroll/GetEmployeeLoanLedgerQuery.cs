using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Shows <see cref="EmployeeLoanLine"/>:
///
/// 1. <see cref="EmployeeLoan"/> rows — kind, entry, amount, instalment.
/// 2. Pay-cycle recoveries — each month's Advance / Loan deduction
///    (<see cref="EmployeeLoanBook.Recovery"/>).
/// 3. Running balances — kept separately for the advance and the loan.
/// </summary>
public sealed record GetEmployeeLoanLedgerQuery(Guid EmployeeId) : IRequest<Result<IReadOnlyList<EmployeeLoanLine>>>;

public sealed class GetEmployeeLoanLedgerQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetEmployeeLoanLedgerQuery, Result<IReadOnlyList<EmployeeLoanLine>>>
{
    public async Task<Result<IReadOnlyList<EmployeeLoanLine>>> Handle(GetEmployeeLoanLedgerQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<EmployeeLoanLine>>();

        // Soft-deleted entries are left out so they never affect the balances.
        var entries = await db.EmployeeLoans.AsNoTracking()
            .Where(l => l.CompanyId == companyId
                     && l.EmployeeId == request.EmployeeId
                     && !l.IsDeleted)
            .ToListAsync(ct);

        // Monthly recoveries give one row per kind that was deducted.
        var recoveries = await EmployeeLoanBook.RecoveriesAsync(
            db, companyId, [request.EmployeeId], ct);

        var rows = new List<(DateTime When, DateTime Recorded, string Document,
            string Kind, string Description, decimal Advance, decimal Loan, Guid? EntryId)>();
        foreach (var e in entries)
        {
            // A PaidBack, recovered or reversed entry lowers the balance, as in the loan book; a
            // given entry or a brought-forward balance raises it.
            var sign = e.Entry is EmployeeLoanEntry.PaidBack or EmployeeLoanEntry.Recovery or EmployeeLoanEntry.Reversal ? -1 : 1;
            var label = e.Entry switch
            {
                EmployeeLoanEntry.Recovery => "Taken from salary",
                EmployeeLoanEntry.BalanceBroughtForward => "Balance before LORNELOR",
                EmployeeLoanEntry.PaidBack => "Paid back in cash / bank",
                _ => e.MonthlyInstalment > 0 ? $"Given · {e.MonthlyInstalment:N0} a month" : "Given",
            };

            var text = label + (e.Notes is null ? "" : " · " + e.Notes);

            rows.Add((e.Date, e.CreatedOn, e.DocumentNumber,
                e.Kind == EmployeeLoanKind.Loan ? "Loan" : "Advance",
                text,
                e.Kind == EmployeeLoanKind.Advance ? sign * e.Amount : 0m,
                e.Kind == EmployeeLoanKind.Loan ? sign * e.Amount : 0m,
                e.Id));
        }

        foreach (var r in recoveries)
        {
            // A kind with nothing deducted adds no row; one recovery can give two rows with the
            // same date and document.
            if (r.Advance > 0)
                rows.Add((r.PaymentDate, r.CreatedOn, r.DocumentNumber, "Advance",
                    $"Taken from salary {r.Month:MMMM yyyy}", -r.Advance, 0m, null));
            if (r.Loan > 0)
                rows.Add((r.PaymentDate, r.CreatedOn, r.DocumentNumber, "Loan",
                    $"Instalment from salary {r.Month:MMMM yyyy}", 0m, -r.Loan, null));
        }

        var runningAdvance = 0m;
        var runningLoan = 0m;
        var lines = new List<EmployeeLoanLine>();
        // Running totals depend on this order: by date, then by recording time so same-day rows
        // keep the order they were entered.
        foreach (var row in rows.OrderBy(x => x.When).ThenBy(x => x.Recorded))
        {
            // Running balances are kept as the two strands directly.
            runningAdvance += row.Advance;
            runningLoan += row.Loan;
            // Each row fills only one strand, so net is that strand's change; e.g. a 500 advance
            // paid back gives Advance -500, Given 0, Recovered 500.
            var net = row.Advance + row.Loan;

            // AdvanceBalance holds the advance running total, LoanBalance the loan one.
            lines.Add(new EmployeeLoanLine(
                row.When,
                row.Document,
                row.Kind,
                row.Description,
                Given: Math.Max(0, net),
                Recovered: Math.Max(0, -net),
                AdvanceBalance: runningAdvance,
                LoanBalance: runningLoan,
                EntryId: row.EntryId));
        }

        return Result.Success<IReadOnlyList<EmployeeLoanLine>>(lines);
    }
}
