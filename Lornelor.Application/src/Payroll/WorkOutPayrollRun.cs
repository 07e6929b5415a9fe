using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Works out a payroll run without saving anything, so the screen can
/// show what the totals will be while the user is still picking people.
///
/// The numbers here come from the same calculator that the run itself
/// uses.
/// </summary>
public sealed record WorkOutPayrollRunQuery(
    Guid RunId,
    IReadOnlyList<PayrollLineInput> Lines) : IRequest<Result<IReadOnlyList<PayrollLine>>>;

public sealed class WorkOutPayrollRunQueryHandler
    : IRequestHandler<WorkOutPayrollRunQuery, Result<IReadOnlyList<PayrollLine>>>
{
    private readonly IApplicationDbContext _db;

    public WorkOutPayrollRunQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<PayrollLine>>> Handle(
        WorkOutPayrollRunQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PayrollLine>>();

        // Only the run's month is needed. The cast to a nullable DateTime lets a missing run come
        // back as null instead of a default date.
        var month = await _db.PayrollRuns
            .AsNoTracking()
            .Where(r => r.Id == request.RunId && r.CompanyId == companyId)
            .Select(r => (DateTime?)r.Month)
            .FirstOrDefaultAsync(ct);

        if (month is null)
            return Result.Failure<IReadOnlyList<PayrollLine>>("Payroll run not found.");

        // The lines sent in are worked as given, not the lines saved on the run, and nothing is
        // written.
        return Result.Success<IReadOnlyList<PayrollLine>>(
            await PayrollRunStore.WorkAsync(_db, companyId, month.Value, request.Lines, ct));
    }
}
