using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>One employee's commission for a draft payroll run, to be paid.</summary>
public sealed record CommissionPayInput(Guid EmployeeId, decimal Amount);

/// <summary>
/// Pays commission through payroll: each employee's commission is added to that
/// employee's "Commission / Incentive" allowance for the month, kept on their
/// payslip. The run must still be a draft.
/// </summary>
public sealed record ApplyCommissionToPayrollCommand(
    Guid RunId,
    IReadOnlyList<CommissionPayInput> Lines) : IRequest<Result<int>>;

public sealed class ApplyCommissionToPayrollCommandHandler :
    IRequestHandler<ApplyCommissionToPayrollCommand, Result<int>>
{
    /// <summary>The fixed id of the "Commission / Incentive" pay item.</summary>
    public static readonly Guid CommissionItemId = new("6a1d0c55-0b6e-4f0e-9f3e-000000000107");

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ApplyCommissionToPayrollCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<int>> Handle(
        ApplyCommissionToPayrollCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "run the payroll") is { } denied)
            return Result.Failure<int>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        // Matching on company and the deleted flag makes a run from another company, or a deleted
        // run, read as not found.
        var run = await _db.PayrollRuns
            .FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId
                                   && !r.IsDeleted, ct);
        if (run is null)
            return Result.Failure<int>("Payroll run not found.");
        // Only a draft can change; a posted run is refused, not altered.
        if (run.Status != PayrollRunStatus.Draft)
            return Result.Failure<int>(
                $"The payroll for {run.Month:MMMM yyyy} is posted; cancel it first to change it.");

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        var item = PayItems.Of(options.Payroll).FirstOrDefault(
            i => i.Id == CommissionItemId && i.IsActive);
        if (item is null)
            return Result.Failure<int>(
                "There is no \"Commission / Incentive\" allowance in use. Switch it on under Payroll › Allowances and Deductions.");

        // One figure per employee.
        var amounts = request.Lines
            .GroupBy(l => l.EmployeeId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));

        // Replace each affected employee's commission line in the saved work.
        int updated = 0;
        // updated is counted only when ToList runs the query, before anything is saved.
        var lines = PayrollRunStore.Parse(run.LinesJson).Select(l => l.Input).Select(line =>
        {
            // Employees absent from the request keep their lines unchanged; requested employees
            // absent from the run are ignored.
            if (!amounts.TryGetValue(line.EmployeeId, out var commission))
                return line;

            // Counts changed employees in the run, not request lines.
            updated++;
            // Dropping existing commission lines first makes a repeat call replace the amount
            // instead of adding to it.
            var items = line.Items.Where(i => i.ItemId != item.Id).ToList();    // one commission line
            // A total of zero or less leaves the employee with no commission line.
            if (commission > 0)
                items.Add(PayItems.Line(item, decimal.Round(commission, 0)));    // whole units

            return line with { Items = items };
        }).ToList();

        // Recompute the run from the updated lines.
        var fresh = await PayrollRunStore.WorkAsync(_db, companyId, run.Month, lines, ct);
        var employee = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Payment date, account and notes keep their current values.
        PayrollRunStore.Store(run, run.PaymentDate, run.PaidFromAccountId, run.Notes, fresh, employee);
        await _db.SaveChangesAsync(employee, ct);

        return Result.Success(updated);
    }
}
