/*
 * Builds the purchases-by-supplier report for the current company. After the tenant and report
 * checks, it reads confirmed bills in the date range and looks up supplier codes and names. It
 * then totals the bill count, net subtotal, tax and total per supplier in memory, with the largest
 * total first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetPurchasesBySupplierQueryHandler
    : IRequestHandler<GetPurchasesBySupplierQuery, Result<IReadOnlyList<PurchasesBySupplierRowDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetPurchasesBySupplierQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<PurchasesBySupplierRowDto>>> Handle(
        GetPurchasesBySupplierQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PurchasesBySupplierRowDto>>();
        var reportGate = ReportGate.Refuses("PurchasesBySupplier", "Purchases by Supplier");
        if (reportGate != null)
            return Result.Failure<IReadOnlyList<PurchasesBySupplierRowDto>>(reportGate);

        var from = await ReportGate.FromAsync(_context, companyId, request.FromDate, ct);
        // The bills query does not run until the ToListAsync below, and it uses the start date
        // that FromAsync resolved.
        var bills = PurchaseReportHelpers.ConfirmedBills(_context, companyId, from, request.ToDate);

        // Pull raw rows net of header-level discount, then group in memory.
        var raw = await bills
            .Select(i => new { i.SupplierId, SubTotal = i.SubTotal - i.DiscountAmount, i.TaxAmount, i.TotalAmount })
            .ToListAsync(ct);

        // All of the company's suppliers are loaded in one query, so the per-group lookups need no
        // further database round trips.
        var suppliers = await _context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new { s.Id, s.Code, s.Name })
            .ToDictionaryAsync(s => s.Id, ct);

        var rows = raw.GroupBy(b => b.SupplierId)
            .Select(g =>
            {
                // A supplier id with no match in the dictionary still gets a row, with an empty
                // code and the name "Supplier".
                var s = suppliers.GetValueOrDefault(g.Key);
                // Count is the number of bills, and the sums are not rounded. For example, three
                // bills of 100 net and 15 tax give 3, 300 and 45.
                return new PurchasesBySupplierRowDto(
                    g.Key, s?.Code ?? "", s?.Name ?? "Supplier",
                    g.Count(), g.Sum(b => b.SubTotal), g.Sum(b => b.TaxAmount), g.Sum(b => b.TotalAmount));
            })
            .OrderByDescending(r => r.Total)
            .ToList();
        // OrderByDescending is stable, so suppliers with equal totals keep the order in which
        // their first bill appeared.
        return Result.Success<IReadOnlyList<PurchasesBySupplierRowDto>>(rows);
    }
}
