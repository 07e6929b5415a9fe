/*
 * Builds the purchases-by-product report for the current company. Once the tenant and report
 * checks pass, it loads taxed purchase lines for the date range and totals them per product in
 * memory. The rows come back ordered by purchases, largest first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetPurchasesByProductQueryHandler
    : IRequestHandler<GetPurchasesByProductQuery, Result<IReadOnlyList<PurchasesByProductRowDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetPurchasesByProductQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<PurchasesByProductRowDto>>> Handle(
        GetPurchasesByProductQuery request, CancellationToken ct)
    {
        // Both guards return a failure before any database work, and a non-null value from Refuses
        // is passed back as the failure unchanged.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PurchasesByProductRowDto>>();
        var reportGate = ReportGate.Refuses("PurchasesByProduct", "Purchases by Product");
        if (reportGate != null)
            return Result.Failure<IReadOnlyList<PurchasesByProductRowDto>>(reportGate);

        // The line query is bounded by the start date that FromAsync resolves, not by the raw
        // request.FromDate.
        var from = await ReportGate.FromAsync(_context, companyId, request.FromDate, ct);

        var lines = await ReportLineTaxes.PurchasesAsync(_context, companyId, from, request.ToDate, ct);
        // Grouping uses id, code and name together, so one product id seen under two names gives
        // two rows. Values are rounded only after summing: three lines of 0.333 total 0.999, which
        // becomes 1.00.
        var rows = lines.GroupBy(l => new { l.ProductId, l.ProductCode, l.ProductName })
            .Select(g => new PurchasesByProductRowDto(
                g.Key.ProductId, g.Key.ProductCode, g.Key.ProductName,
                g.Sum(l => l.Quantity), Math.Round(g.Sum(l => l.Value), 2),
                Math.Round(g.Sum(l => l.SalesTax), 2)))
            .OrderByDescending(r => r.Purchases)
            .ToList();

        // When no lines match, the result is a successful empty list, not a failure.
        return Result.Success<IReadOnlyList<PurchasesByProductRowDto>>(rows);
    }
}
