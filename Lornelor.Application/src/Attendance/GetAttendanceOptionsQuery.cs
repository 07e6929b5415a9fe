/*
 * Returns the attendance settings held in the current company's stored options. The handler reads
 * the company id from TenantScope and returns the missing-company failure if there is none.
 * Otherwise it loads the options and returns only their Attendance part.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Attendance;

/// <summary>إعدادات الحضور المخزّنة في سجل الشركة الحالية.</summary>
public sealed record GetAttendanceOptionsQuery : IRequest<Result<AttendanceOptions>>;

public sealed class GetAttendanceOptionsQueryHandler
    : IRequestHandler<GetAttendanceOptionsQuery, Result<AttendanceOptions>>
{
    private readonly IApplicationDbContext _db;

    public GetAttendanceOptionsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<AttendanceOptions>> Handle(GetAttendanceOptionsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AttendanceOptions>();

        // Both reading and parsing the stored settings go through CompanyOptions.LoadAsync.
        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        return Result.Success(options.Attendance);
    }
}
