/*
 * One fixed asset's maintenance entry: date, cost, vendor and posting state.
 */
namespace Lornelor.Application.Features.FixedAssets;

public sealed record FixedAssetMaintenanceDto(
    Guid Id,
    Guid FixedAssetId,
    DateTime Date,
    string Description,
    decimal Cost,
    string? Vendor,
    bool Posted);
