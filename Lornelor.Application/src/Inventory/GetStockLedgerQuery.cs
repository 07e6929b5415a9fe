/*
 * Returns the newest stock transactions, filtered and capped, with product and warehouse names,
 * wrapped in a success Result. The handler starts from one joined query and adds each optional
 * filter only when its value is set. It then orders, limits and projects the rows in the database
 * and loads them. Last, it maps each row to a StockLedgerDto that also carries a display name for
 * the transaction type. The limit is clamped to 1–1000, so a Limit of 0 returns at most one row
 * and 5000 returns at most 1000.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public record GetStockLedgerQuery(
    Guid? ProductId = null, Guid? WarehouseId = null, StockTransactionType? Type = null,
    DateTime? FromDate = null, DateTime? ToDate = null, string? Search = null,
    int Limit = 200) : IRequest<Result<IReadOnlyList<StockLedgerDto>>>;

public sealed class GetStockLedgerQueryHandler : IRequestHandler<GetStockLedgerQuery, Result<IReadOnlyList<StockLedgerDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetStockLedgerQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<StockLedgerDto>>> Handle(GetStockLedgerQuery request, CancellationToken cancellationToken)
    {
        // These are inner joins, so a transaction whose product or warehouse row is missing is
        // left out of the ledger. The rows are only read, so change tracking is turned off.
        var q = from t in _context.StockTransactions.AsNoTracking()
                join p in _context.Products.AsNoTracking() on t.ProductId equals p.Id
                join w in _context.Warehouses.AsNoTracking() on t.WarehouseId equals w.Id
                select new { t, Product = p, Warehouse = w };
        if (request.ProductId.HasValue) q = q.Where(x => x.t.ProductId == request.ProductId.Value);
        if (request.WarehouseId.HasValue) q = q.Where(x => x.t.WarehouseId == request.WarehouseId.Value);
        if (request.Type.HasValue) q = q.Where(x => x.t.TransactionType == request.Type.Value);
        // Both date bounds are inclusive and compare full DateTime values, so a ToDate at midnight
        // leaves out entries later that same day.
        if (request.FromDate.HasValue) q = q.Where(x => x.t.TransactionDate >= request.FromDate.Value);
        if (request.ToDate.HasValue) q = q.Where(x => x.t.TransactionDate <= request.ToDate.Value);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The trimmed text is matched against the product name or the reference number. A null
            // reference number does not match.
            var s = request.Search.Trim();
            q = q.Where(x => x.Product.Name.Contains(s) || (x.t.ReferenceNumber != null && x.t.ReferenceNumber.Contains(s)));
        }

        // Newest first. Entries sharing a TransactionDate are ordered by CreatedOn, newest
        // first.
        var rows = await q.OrderByDescending(x => x.t.TransactionDate).ThenByDescending(x => x.t.CreatedOn)
            .Take(Math.Clamp(request.Limit, 1, 1000))
            .Select(x => new
            {
                x.t.TransactionDate,
                ProductName = x.Product.Name,
                WarehouseName = x.Warehouse.Name,
                x.t.TransactionType,
                x.t.Quantity,
                x.t.UnitCost,
                x.t.BalanceAfter,
                x.t.ReferenceNumber
            })
            .ToListAsync(cancellationToken);

        // The type's display name is filled in here, after the rows are loaded, and not in the
        // database projection.
        var items = rows
            .Select(r => new StockLedgerDto(r.TransactionDate, r.ProductName, r.WarehouseName,
                r.TransactionType, StockTransactionTypeNames.Display(r.TransactionType),
                r.Quantity, r.UnitCost, r.BalanceAfter, r.ReferenceNumber))
            .ToList();

        // This always succeeds. When nothing matches, the list is empty.
        return Result<IReadOnlyList<StockLedgerDto>>.Success(items);
    }
}
