/*
 * Lists the company's non-deleted payroll runs as summaries, using the head count and totals
 * stored on each run rather than working them out again. The handler takes the company from the
 * tenant scope and reads without tracking.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Lists the company's payroll runs, newest month first, each with its own totals.</summary>
public sealed record GetPayrollRunsQuery()
    : IRequest<Result<IReadOnlyList<PayrollRunSummaryDto>>>;

public sealed class GetPayrollRunsQueryHandler
    : IRequestHandler<GetPayrollRunsQuery, Result<IReadOnlyList<PayrollRunSummaryDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetPayrollRunsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<PayrollRunSummaryDto>>> Handle(
        GetPayrollRunsQuery request, CancellationToken ct)
    {
        // Without a company in scope, it returns the missing-company failure and reads nothing.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PayrollRunSummaryDto>>();

        // Runs in the same month fall back to creation time, so the later-created one comes first.
        var rows = await _db.PayrollRuns
            .AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted)
            .OrderByDescending(r => r.Month)
            .ThenByDescending(r => r.CreatedOn)
            .Select(r => new PayrollRunSummaryDto(
                r.Id, r.Number, r.Month, r.PaymentDate, r.Status,
                r.EmployeeCount, r.TotalGross, r.TotalNet))
            .ToListAsync(ct);

        // No matching runs gives an empty list, still a success.
        return Result.Success<IReadOnlyList<PayrollRunSummaryDto>>(rows);
    }
}
