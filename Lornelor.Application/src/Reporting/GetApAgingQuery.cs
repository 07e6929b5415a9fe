/*
 * Builds the supplier ageing report for the caller's company. The handler first checks the tenant
 * and the report gate, then fixes the as-of day. It loads every unpaid purchase invoice up to that
 * day and loads the supplier names separately. Each supplier's outstanding amounts are added into
 * day buckets, and suppliers are returned with the largest total first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Roles = Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Supplier ageing: every active purchase invoice that still owes money, bucketed by how many days have
/// passed since its invoice date. Nothing here is stored — it is computed on read.
/// </summary>
public record GetApAgingQuery(DateTime? AsOf = null) : IRequest<Result<IReadOnlyList<AgingRowDto>>>;

public sealed class GetApAgingQueryHandler(IApplicationDbContext context, IDateTimeProvider clock)
    : IRequestHandler<GetApAgingQuery, Result<IReadOnlyList<AgingRowDto>>>
{
    public async Task<Result<IReadOnlyList<AgingRowDto>>> Handle(
        GetApAgingQuery request, CancellationToken cancellationToken)
    {
        // The company id comes from the tenant scope before any query runs, so every later filter
        // is limited to that company.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<AgingRowDto>>();

        // The same report gate as every other money read.
        var refusal = Roles.ReportGate.Refuses("ApAging", "A/P Ageing");
        if (refusal != null) return Result.Failure<IReadOnlyList<AgingRowDto>>(refusal);

        // .Date cuts off the time of day, so the cutoff is midnight at the start of that day: an
        // AsOf of 14:30 on a given day becomes 00:00 that day.
        var asOf = (request.AsOf ?? clock.LocalNow).Date;

        // Only invoices that are neither draft nor cancelled and still have a positive balance are
        // kept, so fully paid or overpaid invoices never reach a bucket.
        var rows = await context.PurchaseInvoices.AsNoTracking()
            .Where(b => b.CompanyId == companyId
                     && !b.IsDeleted
                     && b.Status != DocumentStatus.Draft
                     && b.Status != DocumentStatus.Cancelled
                     && b.InvoiceDate <= asOf
                     && b.TotalAmount - b.PaidAmount > 0)
            .Select(b => new
            {
                b.SupplierId,
                b.InvoiceDate,
                Outstanding = b.TotalAmount - b.PaidAmount
            })
            .ToListAsync(cancellationToken);

        // Deleted suppliers are left out of this lookup, so their invoices fall back to the
        // placeholder name below.
        var supplierById = (await context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Code, s.Name })
            .ToListAsync(cancellationToken))
            .ToDictionary(s => s.Id, s => (s.Code, s.Name));

        return Result.Success<IReadOnlyList<AgingRowDto>>(rows
            .GroupBy(b => b.SupplierId)
            .Select(g =>
            {
                var bucket = new AgingAccumulator();
                foreach (var b in g) bucket.Add(b.Outstanding, AgingAccumulator.DaysPastDue(b.InvoiceDate, asOf));
                // When the lookup has no entry, the row still appears, with an empty code and a
                // fixed placeholder name.
                var (code, name) = supplierById.TryGetValue(g.Key, out var s)
                    ? s : (string.Empty, "Unknown supplier");
                return new AgingRowDto(g.Key, code, name,
                    bucket.Current, bucket.Days1To30, bucket.Days31To60, bucket.Days61To90, bucket.Days90Plus, bucket.Total);
            })
            .OrderByDescending(r => r.Total)
            .ToList());
    }
}
