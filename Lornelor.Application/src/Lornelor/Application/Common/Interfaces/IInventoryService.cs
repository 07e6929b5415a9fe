namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// The inventory engine. Transactions that touch stock go through this service so the
/// stock ledger, per-warehouse stock snapshot and cost stay consistent.
/// </summary>
public interface IInventoryService
{
    /// <summary>Records one stock movement.</summary>
    Task<StockMovementResult> RecordMovementAsync(Guid companyId, StockMovementRequest request, string userId,
        CancellationToken cancellationToken = default);

    /// <summary>Net stock of a product in a warehouse.</summary>
    Task<decimal> GetCurrentStockAsync(Guid productId, Guid warehouseId, CancellationToken cancellationToken = default);

    /// <summary>Per-warehouse stock of a product.</summary>
    Task<IReadOnlyList<ProductStockSnapshot>> GetStockByProductAsync(Guid productId, CancellationToken cancellationToken = default);
}
