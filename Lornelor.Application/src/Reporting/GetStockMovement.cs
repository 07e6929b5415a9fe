/*
 * Declares a MediatR query with optional date, warehouse and brand filters, each defaulting to
 * null, answered by a Result holding a read-only list of movement rows.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Movement figures are plain decimals; nothing here enforces how Opening, the flows and Closing
/// relate.
/// </summary>
public sealed record StockMovementRowDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    string Brand,
    Guid WarehouseId,
    string Warehouse,
    decimal Opening, decimal In, decimal Out, decimal TransferIn, decimal TransferOut, decimal Closing,
    decimal ClosingValue);

// Per-product-per-warehouse stock movement.
public record GetStockMovementQuery(DateTime? FromDate = null, DateTime? ToDate = null,
    Guid? WarehouseId = null, Guid? BrandId = null) : IRequest<Result<IReadOnlyList<StockMovementRowDto>>>;
