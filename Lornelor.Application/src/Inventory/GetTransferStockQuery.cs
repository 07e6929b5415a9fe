/*
 * Requests stock rows for moving goods from one warehouse to another, returning TransferStockRow
 * results.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public record GetTransferStockQuery(Guid FromWarehouseId, Guid ToWarehouseId)
    : IRequest<Result<IReadOnlyList<TransferStockRow>>>;
