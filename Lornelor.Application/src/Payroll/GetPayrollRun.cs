using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Reads a run back for the screen. Lines come from the store once
/// the run is no longer a draft, and are worked out fresh while it
/// is still a draft.
/// </summary>
public sealed record GetPayrollRunQuery(Guid RunId) : IRequest<Result<PayrollRunDto>>;

public sealed class GetPayrollRunQueryHandler
    : IRequestHandler<GetPayrollRunQuery, Result<PayrollRunDto>>
{
    private readonly IApplicationDbContext _db;

    public GetPayrollRunQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<PayrollRunDto>> Handle(
        GetPayrollRunQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PayrollRunDto>();

        // The company filter stops a run id from another company being read.
        var run = await _db.PayrollRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId
                                   && !r.IsDeleted, ct);

        if (run is null)
            return Result.Failure<PayrollRunDto>("Payroll run not found.");

        var lines = PayrollRunStore.Parse(run.LinesJson);
        // A draft is re-worked from its saved inputs, so the current settings, tax slabs and
        // earlier pay apply. The stored figures are shown only once the run leaves draft.
        // Re-worked lines are not saved here.
        if (run.Status == PayrollRunStatus.Draft)
        {
            // Employees who have since been deleted or moved to another company drop out of the
            // re-worked lines.
            lines = await PayrollRunStore.WorkAsync(
                _db,
                companyId,
                run.Month,
                lines.Select(l => l.Input).ToList(),
                ct);
        }

        return Result.Success(await PayrollRunStore.ToDtoAsync(_db, run, lines, ct));
    }
}
