using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// One row of the vehicle costs report: per vehicle, the costs attributed to it
/// over the selected period compared against the value it delivered.
/// </summary>
public sealed record VehicleCostRowDto(
    Guid VehicleId,
    string Vehicle,
    string CostCentre,
    decimal Costs,
    int Loads,
    int Invoices,
    decimal Delivered)
{
    /// <summary>The vehicle's costs as a percentage of the value it delivered.</summary>
    public decimal CostPercent => Delivered > 0 ? Math.Round(Costs * 100m / Delivered, 2) : 0m;
}
