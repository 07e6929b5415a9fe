namespace Lornelor.Domain.Entities;

/// <summary>
/// How a charge on an import GD is to be spread over its lines.
/// </summary>
public enum ImportChargeSpread
{
    Prorated,
    Quantity,
    Weight
}
