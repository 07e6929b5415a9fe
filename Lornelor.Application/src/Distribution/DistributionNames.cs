/*
 * Builds a lookup from each employee's Id to their Name for one company, read without change
 * tracking.
 */
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

internal static class DistributionNames
{
    public static Task<Dictionary<Guid, string>> EmployeesAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        db.Employees.AsNoTracking().Where(e => e.CompanyId == companyId)
            .ToDictionaryAsync(e => e.Id, e => e.Name, ct);
}
