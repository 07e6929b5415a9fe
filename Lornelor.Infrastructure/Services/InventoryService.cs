using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Infrastructure.Services;

/// <summary>
/// The stock engine. One movement writes its stock ledger row and keeps the warehouse's stock
/// snapshot (<see cref="ProductStock.ApplyMovement"/>), the FIFO cost layers (<see cref="StockLayers"/>)
/// and the batches and serial numbers (<see cref="StockTracking"/>) in step with it. Nothing is saved
/// here: the movements join the caller's unit of work and go in with its save.
/// </summary>
public sealed class InventoryService(IApplicationDbContext db, IDeviceService device, IDateTimeProvider clock)
    : IInventoryService
{
    public async Task<StockMovementResult> RecordMovementAsync(Guid companyId, StockMovementRequest request,
        string userId, CancellationToken cancellationToken = default)
    {
        var date = (request.Date ?? clock.LocalNow).Date;

        var company = db.Companies.Local.FirstOrDefault(c => c.Id == companyId)
            ?? await db.Companies.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken)
            ?? throw new EntityNotFoundException("Company", companyId);
        var product = db.Products.Local.FirstOrDefault(p => p.Id == request.ProductId)
            ?? await db.Products.IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.CompanyId == companyId, cancellationToken)
            ?? throw new EntityNotFoundException("Product", request.ProductId);
        var stock = await StockRowAsync(companyId, request.ProductId, request.WarehouseId, cancellationToken);

        // A repeat of a movement already written returns the row written the first time.
        if (await EarlierAsync(companyId, request, date, cancellationToken) is { } earlier)
            return new StockMovementResult(earlier.Id, earlier.BalanceAfter, stock?.AverageCost ?? earlier.UnitCost,
                earlier.Quantity < 0m ? Math.Round(-earlier.Quantity * earlier.UnitCost, 4) : 0m);

        var options = CompanyOptions.Parse(company.SettingsJson);
        var method = company.InventoryValuationMethod;
        if (stock is null)
        {
            stock = new ProductStock(companyId, request.ProductId, request.WarehouseId, device.DeviceId, userId);
            db.ProductStocks.Add(stock);
        }

        // The cost the goods carried before this movement: what an issue is relieved at (under FIFO,
        // what the layers can't cover). A product never costed yet goes out at the cost it is sent at.
        var carrying = stock.AverageCost > 0m ? stock.AverageCost : request.UnitCost;

        // Quantity and weighted average move here; an issue beyond the stock on hand is refused
        // unless the company lets stock go below zero.
        stock.ApplyMovement(request.Quantity, request.UnitCost, method, userId, product.Name,
            options.AllowNegativeStock);

        var issueCost = 0m;
        var unitCost = request.UnitCost;
        if (request.Quantity > 0m)
        {
            if (method == ValuationMethod.Fifo)
                await StockLayers.AddAsync(db, companyId, request.ProductId, request.WarehouseId,
                    request.Quantity, request.UnitCost, device.DeviceId, userId, cancellationToken);
        }
        else if (request.Quantity < 0m)
        {
            var issued = -request.Quantity;
            issueCost = method == ValuationMethod.Fifo
                ? await StockLayers.ConsumeAsync(db, companyId, request.ProductId, request.WarehouseId,
                    issued, carrying, userId, cancellationToken)
                : Math.Round(issued * carrying, 4);
            // The row carries the cost the goods actually left at, so undoing it brings them back at it.
            unitCost = Math.Round(issueCost / issued, 4);
        }

        var entry = new StockLedgerEntry(companyId, request.ProductId, request.WarehouseId, request.TransactionType,
            request.Quantity, unitCost, stock.Quantity, date, request.ReferenceType, request.ReferenceId,
            request.ReferenceNumber, request.Notes, device.DeviceId, userId);

        await StockTracking.ApplyAsync(db, companyId, options, product, request, entry.Id, userId, cancellationToken);

        db.StockLedgerEntries.Add(entry);
        return new StockMovementResult(entry.Id, stock.Quantity, stock.AverageCost, issueCost);
    }

    public async Task<decimal> GetCurrentStockAsync(Guid productId, Guid warehouseId,
        CancellationToken cancellationToken = default)
    {
        var stock = db.ProductStocks.Local.FirstOrDefault(s =>
                s.ProductId == productId && s.WarehouseId == warehouseId && !s.IsDeleted)
            ?? await db.ProductStocks.FirstOrDefaultAsync(s =>
                s.ProductId == productId && s.WarehouseId == warehouseId && !s.IsDeleted, cancellationToken);
        return stock?.Quantity ?? 0m;
    }

    public async Task<IReadOnlyList<ProductStockSnapshot>> GetStockByProductAsync(Guid productId,
        CancellationToken cancellationToken = default)
    {
        // Loaded into the context and read from it, so movements of this unit of work show.
        await db.ProductStocks.Where(s => s.ProductId == productId && !s.IsDeleted).LoadAsync(cancellationToken);
        var rows = db.ProductStocks.Local.Where(s => s.ProductId == productId && !s.IsDeleted).ToList();
        var warehouseIds = rows.Select(s => s.WarehouseId).Distinct().ToList();
        var names = await db.Warehouses.IgnoreQueryFilters().AsNoTracking()
            .Where(w => warehouseIds.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, w => w.Name, cancellationToken);
        foreach (var w in db.Warehouses.Local.Where(w => warehouseIds.Contains(w.Id)))
            names[w.Id] = w.Name;

        return rows
            .Select(s => new ProductStockSnapshot(s.ProductId, s.WarehouseId,
                names.GetValueOrDefault(s.WarehouseId) ?? string.Empty, s.Quantity, s.AverageCost))
            .OrderBy(s => s.WarehouseName)
            .ToList();
    }

    async Task<ProductStock?> StockRowAsync(Guid companyId, Guid productId, Guid warehouseId, CancellationToken ct) =>
        db.ProductStocks.Local.FirstOrDefault(s => s.CompanyId == companyId && s.ProductId == productId
            && s.WarehouseId == warehouseId && !s.IsDeleted)
        ?? await db.ProductStocks.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.CompanyId == companyId
            && s.ProductId == productId && s.WarehouseId == warehouseId && !s.IsDeleted, ct);

    /// <summary>
    /// The ledger row this movement repeats, if any. Idempotency is keyed on the reference and the
    /// transaction type: the latest row of this reference for the product in the warehouse counts as
    /// the same movement when it was saved before and has the same type, quantity, date and notes
    /// (and, for a named batch or typed serials, moved those). A different movement of one document
    /// in between — a cancel, a second line — means a new movement, not a repeat.
    /// </summary>
    async Task<StockLedgerEntry?> EarlierAsync(Guid companyId, StockMovementRequest request, DateTime date,
        CancellationToken ct)
    {
        if (request.ReferenceId is not { } referenceId) return null;

        var saved = db.StockLedgerEntries.IgnoreQueryFilters()
            .Where(e => e.CompanyId == companyId && e.ProductId == request.ProductId
                && e.WarehouseId == request.WarehouseId && e.ReferenceId == referenceId && !e.IsDeleted);
        var savedIds = await saved.Select(e => e.Id).ToListAsync(ct);
        if (savedIds.Count == 0) return null;
        await saved.LoadAsync(ct);
        var latest = db.StockLedgerEntries.Local
            .Where(e => e.CompanyId == companyId && e.ProductId == request.ProductId
                && e.WarehouseId == request.WarehouseId && e.ReferenceId == referenceId && !e.IsDeleted)
            .OrderByDescending(e => e.CreatedOn)
            .FirstOrDefault();
        // Only a saved row is an earlier movement; one added in this same unit of work is another
        // line of the same document.
        if (latest is null || !savedIds.Contains(latest.Id)
            || latest.TransactionType != request.TransactionType
            || latest.ReferenceType != request.ReferenceType
            || latest.Quantity != request.Quantity
            || latest.TransactionDate != date
            || !string.Equals(latest.Notes, request.Notes, StringComparison.Ordinal))
            return null;

        if (!string.IsNullOrWhiteSpace(request.BatchNo))
        {
            await db.StockBatchMovements.IgnoreQueryFilters()
                .Where(m => m.StockLedgerEntryId == latest.Id).LoadAsync(ct);
            var batchIds = db.StockBatchMovements.Local.Where(m => m.StockLedgerEntryId == latest.Id)
                .Select(m => m.BatchId).ToList();
            if (batchIds.Count > 0)
            {
                await db.StockBatches.IgnoreQueryFilters().Where(b => batchIds.Contains(b.Id)).LoadAsync(ct);
                var batchNo = request.BatchNo.Trim();
                if (!db.StockBatches.Local.Any(b => batchIds.Contains(b.Id)
                        && string.Equals(b.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase)))
                    return null;
            }
        }

        if (request.Serials is { Count: > 0 } serials)
        {
            // Serials a repeat would move are already where the first movement put them.
            await db.SerialNumbers.IgnoreQueryFilters()
                .Where(s => s.CompanyId == companyId && s.ProductId == request.ProductId && serials.Contains(s.Serial))
                .LoadAsync(ct);
            var rows = db.SerialNumbers.Local
                .Where(s => s.CompanyId == companyId && s.ProductId == request.ProductId && !s.IsDeleted
                    && serials.Contains(s.Serial, StringComparer.OrdinalIgnoreCase))
                .ToList();
            var settled = request.Quantity > 0m
                ? rows.Count == serials.Count && rows.All(s => s.Status == SerialStatus.InStock && s.WarehouseId == request.WarehouseId)
                : rows.All(s => s.Status != SerialStatus.InStock || s.WarehouseId != request.WarehouseId);
            if (!settled) return null;
        }

        return latest;
    }
}
