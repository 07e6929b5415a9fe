using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>One stock batch — the stock of a product at a warehouse with a batch number / expiry.</summary>
public sealed record BatchRowDto(
    Guid BatchId,
    Guid ProductId,
    string Code,
    string Name,
    Guid WarehouseId,
    string Warehouse,
    string? BatchNo,
    DateTime? ExpiryDate,
    decimal Quantity,
    decimal UnitCost,
    int? DaysLeft)
{
    /// <summary>
    /// Math.Round defaults to banker's rounding, so 3 × 1.255 = 3.765 gives 3.76.
    /// </summary>
    public decimal Value => Math.Round(Quantity * UnitCost, 2);

    /// <summary>
    /// Day 0 still counts as "Expiring soon"; only negative days are "Expired", and 30 is the last
    /// "Expiring soon" day.
    /// </summary>
    public string Status => DaysLeft switch
    {
        null => "No expiry",
        < 0 => "Expired",
        <= 30 => "Expiring soon",
        _ => "OK",
    };
}

/// <summary>A movement of a single batch.</summary>
public sealed record BatchMovementDto(DateTime Date, string Reference, DocumentReferenceType Type, decimal Quantity);
