using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Items that need re-ordering — every non-deleted, active, non-service item whose
/// on-hand stock is at or below its reorder level — each paired with a suggested order
/// quantity and the supplier they were last bought from. Tenant-scoped, view-only.
/// </summary>
public sealed class GetReorderListQueryHandler : IRequestHandler<GetReorderListQuery, Result<IReadOnlyList<ReorderRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetReorderListQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<ReorderRowDto>>> Handle(GetReorderListQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ReorderRowDto>>();
        var refusal = Lornelor.Application.Features.Auth.Roles.ReportGate.Refuses("ReorderList", "Items to Reorder");
        if (refusal != null) return Result.Failure<IReadOnlyList<ReorderRowDto>>(refusal);

        // One pass over products instead of one query per item: candidates have a positive
        // reorder level (so there's actually something to re-order against).
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive && !p.IsService && p.ReorderLevel > 0)
            .Select(p => new { p.Id, p.Code, p.Name, p.ReorderLevel, p.MinStock, p.CostPrice })
            .ToListAsync(ct);
        // Returning here keeps the stock and purchase queries from running with an empty id list.
        if (products.Count == 0) return Result.Success<IReadOnlyList<ReorderRowDto>>(Array.Empty<ReorderRowDto>());

        var ids = products.Select(p => p.Id).ToList();

        // Stock is summed per product across however many stock rows exist —
        // grouped by ProductId with the Quantity values aggregated.
        var stock = (await _db.ProductStocks.AsNoTracking()
                .Where(s => s.CompanyId == companyId && !s.IsDeleted && ids.Contains(s.ProductId))
                .GroupBy(s => s.ProductId)
                .Select(g => new { g.Key, Quantity = g.Sum(s => s.Quantity) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Quantity);

        // An item with no stock rows counts as zero on hand, so with its positive reorder level it
        // is always listed. Stock equal to the level counts as low.
        var low = products.Where(p => (stock.GetValueOrDefault(p.Id)) <= p.ReorderLevel).ToList();
        if (low.Count == 0) return Result.Success<IReadOnlyList<ReorderRowDto>>(Array.Empty<ReorderRowDto>());
        var lowIds = low.Select(p => p.Id).ToList();

        // The most recent purchase (cost + supplier) per item — last bill wins, by date.
        var bills = PurchaseReportHelpers.ConfirmedBills(_db, companyId, null, null);
        var lastBills = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Join(bills, line => line.PurchaseInvoiceId, bill => bill.Id, (line, bill) => new { line, bill })
            .Where(x => !x.line.IsDeleted && lowIds.Contains(x.line.ProductId))
            .Select(x => new { x.line.ProductId, x.bill.SupplierId, x.bill.InvoiceDate, x.bill.CreatedOn, x.line.UnitPrice })
            .ToListAsync(ct);
        // Bills on the same date are ordered by CreatedOn, so the later-entered one wins.
        var last = lastBills.GroupBy(b => b.ProductId).ToDictionary(g => g.Key,
            g => g.OrderByDescending(b => b.InvoiceDate).ThenByDescending(b => b.CreatedOn).First());

        var supplierIds = last.Values.Select(b => b.SupplierId).Distinct().ToList();
        var suppliers = await _db.Suppliers.AsNoTracking().Where(s => supplierIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name }).ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var rows = low.Select(p =>
        {
            // Example: with reorder level 10, min stock 15 and 4.5 on hand, the target is max(20,
            // 15) = 20, and 20 − 4.5 = 15.5 rounds up to 16. Stock above the target gives 0, not a
            // negative.
            var onHand = stock.GetValueOrDefault(p.Id);
            // A reasonable top-up: up to twice the reorder level (or the min-stock floor), net of stock.
            var suggested = Math.Ceiling(Math.Max(0m, Math.Max(p.ReorderLevel * 2, p.MinStock) - onHand));
            // Without a confirmed purchase, supplier id and name stay null and the price falls
            // back to the item's cost price.
            last.TryGetValue(p.Id, out var b);
            return new ReorderRowDto(
                p.Id, p.Code, p.Name, onHand, p.ReorderLevel, p.MinStock, suggested,
                b?.SupplierId, b == null ? null : suppliers.GetValueOrDefault(b.SupplierId),
                b?.UnitPrice ?? p.CostPrice);
        })
        .OrderBy(r => r.SupplierName ?? "\uFFFF").ThenBy(r => r.ProductCode)
        .ToList();
        return Result.Success<IReadOnlyList<ReorderRowDto>>(rows);
    }
}
