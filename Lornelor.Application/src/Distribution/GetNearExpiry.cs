/*
 * Declares a MediatR query for products near expiry and the row record it yields, returned as a
 * read-only list inside a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

public sealed record GetNearExpiryQuery(
    int Days = 90,
    Guid? WarehouseId = null,
    bool IncludeExpired = true) : IRequest<Result<IReadOnlyList<NearExpiryRowDto>>>;

/// <summary>
/// SupplierName is the only nullable member of the row.
/// </summary>
public sealed record NearExpiryRowDto(
    Guid ProductId,
    string Code,
    string Name,
    string WarehouseName,
    string BatchNo,
    DateTime ExpiryDate,
    decimal Quantity,
    int DaysLeft,
    decimal ValueCost,
    string? SupplierName);
