/*
 * Two MediatR query handlers support the landed-cost wizard, and both return the TenantScope
 * missing-company result when no company id is available. The purchase list reads the company's
 * purchase invoices that are not deleted or cancelled, newest first, capped at 500 rows. It then
 * fetches supplier names in one second query and applies the optional search text in memory. The
 * preview hands the chosen invoice ids, total and spread to LandedCostWork.AllocateAsync and
 * returns only the allocation list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

// ── GetLandedCostPurchases: candidate PI list for the wizard ──────────────
//
// Light, read-only — what the operator picks from. Non-cancelled
// Purchase Invoices within the requested date range, most recent first.
public sealed class GetLandedCostPurchasesQueryHandler
    : IRequestHandler<GetLandedCostPurchasesQuery, Result<System.Collections.Generic.IReadOnlyList<LandedPurchaseDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetLandedCostPurchasesQueryHandler(IApplicationDbContext db) => _db = db;

    public async System.Threading.Tasks.Task<Result<System.Collections.Generic.IReadOnlyList<LandedPurchaseDto>>> Handle(
        GetLandedCostPurchasesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<System.Collections.Generic.IReadOnlyList<LandedPurchaseDto>>();

        // The cap is applied before the search filter, so a search only matches within the 500
        // most recent invoices in the range.
        const int candidateLimit = 500;
        // Both date bounds use the date part of From and To. SubTotal is net of discount, so an
        // invoice of 1000 with a 50 discount shows 950.
        var rows = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted
                && p.InvoiceDate >= request.From.Date
                && p.InvoiceDate <= request.To.Date
                && p.Status != Lornelor.Domain.Enums.DocumentStatus.Cancelled)
            .OrderByDescending(p => p.InvoiceDate)
            .Take(candidateLimit)
            .Select(p => new
            {
                p.Id,
                p.DocumentNumber,
                p.InvoiceDate,
                p.SupplierId,
                p.SupplierBillNumber,
                SubTotal = p.SubTotal - p.DiscountAmount
            })
            .ToListAsync(ct);

        // Distinct ids keep the Contains list short, so supplier names come from one query rather
        // than one per invoice.
        var supplierIds = rows.Select(r => r.SupplierId).Distinct().ToList();
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // A supplier id with no matching row yields an empty name rather than null, so the
        // Supplier Contains check below cannot fail on it.
        var list = rows.Select(b => new LandedPurchaseDto(
            b.Id,
            b.DocumentNumber,
            b.InvoiceDate,
            suppliers.GetValueOrDefault(b.SupplierId) ?? "",
            b.SubTotal,
            b.SupplierBillNumber));
        // A null, empty or whitespace-only search skips filtering. Matching is case-insensitive,
        // and a null supplier bill number counts as no match.
        var search = request.Search?.Trim();
        if (!string.IsNullOrEmpty(search)) // bill-number / supplier / document match
            list = list.Where(b => b.DocumentNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
                || b.Supplier.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (b.SupplierBillNumber?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));

        // The projection and filter are deferred, so they only run here, when ToList materialises
        // the list.
        return Result.Success<System.Collections.Generic.IReadOnlyList<LandedPurchaseDto>>(list.ToList());
    }
}

// ── PreviewLandedCost: recompute the allocation, write nothing ─────────────
//
// Runs the same allocation used when the landed cost is committed, so the
// operator sees exactly what will be posted.
public sealed record PreviewLandedCostQuery(
    System.Collections.Generic.IReadOnlyList<System.Guid> PurchaseIds,
    decimal Total,
    LandedSpread Spread) : IRequest<Result<System.Collections.Generic.IReadOnlyList<LandedAllocation>>>;

public sealed class PreviewLandedCostQueryHandler
    : IRequestHandler<PreviewLandedCostQuery, Result<System.Collections.Generic.IReadOnlyList<LandedAllocation>>>
{
    private readonly IApplicationDbContext _db;
    public PreviewLandedCostQueryHandler(IApplicationDbContext db) => _db = db;

    public async System.Threading.Tasks.Task<Result<System.Collections.Generic.IReadOnlyList<LandedAllocation>>> Handle(
        PreviewLandedCostQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<System.Collections.Generic.IReadOnlyList<LandedAllocation>>();

        // The first element of the returned tuple is discarded, and nothing is written.
        var (_, bills) = await LandedCostWork.AllocateAsync(
            _db, companyId, request.PurchaseIds, request.Total, request.Spread, ct);
        return Result.Success<System.Collections.Generic.IReadOnlyList<LandedAllocation>>(bills);
    }
}
