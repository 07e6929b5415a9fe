using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Inventory;

/// <summary>Stock batches. Optionally only those with batch numbers / expiry, or expiring soon.</summary>
public sealed record GetBatchesQuery(Guid? WarehouseId = null, int? ExpiringWithinDays = null, bool IncludeEmpty = false, string? Search = null)
    : IRequest<Result<IReadOnlyList<BatchRowDto>>>;
