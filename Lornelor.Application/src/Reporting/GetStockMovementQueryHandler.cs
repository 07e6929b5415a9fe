using MediatR;
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Returns one row per product and warehouse that has a balance or movement, for the signed-in
/// company only.
/// </summary>
public sealed class GetStockMovementQueryHandler : IRequestHandler<GetStockMovementQuery, Result<IReadOnlyList<StockMovementRowDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetStockMovementQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<IReadOnlyList<StockMovementRowDto>>> Handle(GetStockMovementQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<StockMovementRowDto>>();

        // Folder-level gate. It sits before the date window and the ledger
        // scan deliberately: a declined role must not pay for a query whose
        // result it will never see.
        var refused = Application.Features.Auth.Roles.ReportGate.Refuses("StockMovement", "Stock Movement by Warehouse");
        if (refused is not null)
        {
            return Result.Failure<IReadOnlyList<StockMovementRowDto>>(refused);
        }

        // With no FromDate every entry falls inside the period, so Opening holds only
        // opening-balance lines.
        var from = (request.FromDate ?? DateTime.MinValue).Date;
        var to = (request.ToDate ?? DateTime.Today).Date;

        var ledger = _db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.TransactionDate < to.AddDays(1));
        if (request.WarehouseId is { } w) ledger = ledger.Where(e => e.WarehouseId == w);
        if (request.BrandId is { } brand)
        {
            // A named brand is a reporting filter, not just a column: a
            // ledger line whose product carries no brand (or another brand)
            // is excluded. An empty brand id selects the products without a
            // brand. The product set is limited to the signed-in company's
            // own, so this cannot reach across the tenant boundary.
            var brandProductIds = brand == Guid.Empty
                ? _db.Products.Where(p => p.CompanyId == companyId && p.BrandId == null).Select(p => p.Id)
                : _db.Products.Where(p => p.CompanyId == companyId && p.BrandId == brand).Select(p => p.Id);
            // brandProductIds stays a query, so this filter runs in the database as a subquery
            // rather than loading the ids first.
            ledger = ledger.Where(e => brandProductIds.Contains(e.ProductId));
        }

        // The columns reconcile: Closing = Opening + In − Out + TransferIn − TransferOut, e.g. 10
        // + 5 − 3 + 2 − 4 = 10. An opening-balance line dated inside the period counts only in
        // Opening, never twice.
        var totals = await ledger
            .GroupBy(e => new { e.ProductId, e.WarehouseId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.WarehouseId,
                // Opening = everything posted before the report starts, plus opening-balance lines
                Opening = g.Sum(e => e.TransactionDate < from || e.TransactionType == StockTransactionType.Opening || e.TransactionType == StockTransactionType.OpeningAdjustment ? e.Quantity : 0m),
                // Transfers are stock moving between warehouses: what came in here from
                // another warehouse and what left here for another.
                TransferIn = g.Sum(e => e.TransactionDate >= from && e.TransactionType == StockTransactionType.TransferIn ? e.Quantity : 0m),
                TransferOut = g.Sum(e => e.TransactionDate >= from && e.TransactionType == StockTransactionType.TransferOut ? -e.Quantity : 0m),
                // Movement = the report period, excluding opening balances and transfers.
                In = g.Sum(e => e.TransactionDate >= from && e.TransactionType != StockTransactionType.Opening && e.TransactionType != StockTransactionType.OpeningAdjustment && e.TransactionType != StockTransactionType.TransferIn && e.TransactionType != StockTransactionType.TransferOut && e.Quantity > 0 ? e.Quantity : 0m),
                Out = g.Sum(e => e.TransactionDate >= from && e.TransactionType != StockTransactionType.Opening && e.TransactionType != StockTransactionType.OpeningAdjustment && e.TransactionType != StockTransactionType.TransferIn && e.TransactionType != StockTransactionType.TransferOut && e.Quantity < 0 ? -e.Quantity : 0m),
                Closing = g.Sum(e => e.Quantity),
                // Value on hand: each ledger line's quantity at its unit cost.
                Value = g.Sum(e => e.Quantity * e.UnitCost)
            })
            .ToListAsync(ct);

        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId)
            .Select(p => new { p.Id, p.Code, p.Name, p.BrandId })
            .ToDictionaryAsync(p => p.Id, ct);

        var brands = await _db.Brands.AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var hide = Lornelor.Application.Features.Auth.Roles.ReportGate.HidesCosts;

        // Rows whose quantity figures are all zero are dropped even when Value is not zero.
        var rows = totals
            .Where(t => t.Opening != 0 || t.In != 0 || t.Out != 0 || t.TransferIn != 0 || t.TransferOut != 0 || t.Closing != 0)
            .Select(t =>
            {
                // A product missing from the lookup yields a blank code and name instead of a
                // failure.
                var p = products.GetValueOrDefault(t.ProductId);
                return new StockMovementRowDto(
                    t.ProductId,
                    p?.Code ?? "",
                    p?.Name ?? "",
                    p?.BrandId is { } b ? brands.GetValueOrDefault(b, "") : "",
                    t.WarehouseId,
                    warehouses.GetValueOrDefault(t.WarehouseId, ""),
                    t.Opening, t.In, t.Out, t.TransferIn, t.TransferOut, t.Closing,
                    // A viewer never learns a figure: the gated value is zeroed.
                    hide ? 0m : Math.Round(t.Value, 2));
            })
            .OrderBy(r => r.Warehouse).ThenBy(r => r.ProductCode)
            .ToList();

        return Result.Success<IReadOnlyList<StockMovementRowDto>>(rows);
    }
}
