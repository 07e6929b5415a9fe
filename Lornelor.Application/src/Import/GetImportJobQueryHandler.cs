/*
 * Answers a status request for one company's import job: it takes the company from the tenant
 * scope, returns the job held in memory when no id is given or the ids match, and otherwise reads
 * the stored job by id, or the latest by start time, failing when none exists.
 */
using FluentValidation;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

public sealed class GetImportJobQueryHandler : IRequestHandler<GetImportJobQuery, Result<ImportJobStatus>>
{
    private readonly IApplicationDbContext _db;
    public GetImportJobQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<ImportJobStatus>> Handle(GetImportJobQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ImportJobStatus>();

        // Prefer the job still held in memory when it is the one asked for.
        if (ImportJobs.Of(companyId) is { } current
            && (request.JobId is null || current.JobId == request.JobId))
            return Result.Success(current);

        // Every lookup is filtered by the caller's company, so an id belonging to another company
        // finds no row.
        var query = _db.ImportJobs.AsNoTracking().Where(j => j.CompanyId == companyId);

        // Without an id, the job with the latest start time is chosen.
        var job = request.JobId is { } id
            ? await query.FirstOrDefaultAsync(j => j.Id == id, cancellationToken)
            : await query.OrderByDescending(j => j.StartedAt).FirstOrDefaultAsync(cancellationToken);

        return job is null
            ? Result.Failure<ImportJobStatus>("That import isn't known to the server any more. Upload the file again to see what is in LORNELOR.")
            : Result.Success(ImportJobs.ToStatus(job));
    }
}
