/*
 * Request to start a stock count for one warehouse and date; item group and notes are optional and
 * default to null.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Inventory;

public sealed record StartStockCountCommand(
    Guid WarehouseId,
    DateTime CountDate,
    string? ItemGroup = null,
    string? Notes = null) : IRequest<Result<StockCountDto>>;
