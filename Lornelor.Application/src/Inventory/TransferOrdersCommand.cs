using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

// One line of the resolved PO — what the client confirmed it received.
public sealed record TransferOrderQuantity(Guid LineId, decimal Quantity)
{
    // How much of the line is still short, its reason, and whether the
    // shortfall should go back to the supplier. Defaults keep every call
    // site that doesn't carry short info untouched.
    public decimal Short { get; init; }
    /// <summary>
    /// Stays null when the caller gives no reason; nothing here ties it to a non-zero Short.
    /// </summary>
    public string? ShortReason { get; init; }
    /// <summary>
    /// Defaults to false, so the shortfall is only sent back when a call site sets this.
    /// </summary>
    public bool SendShortBack { get; init; }

    // Lot / serial numbers typed at receipt.
    public string? BatchNo { get; init; }
    /// <summary>
    /// Every serial for the line sits in one string, or null when none is set.
    /// </summary>
    public string? Serials { get; init; }
}

// Materialised stock snapshot for the transfer preview (to / from / catalog
// figures).
public sealed record TransferStockRow(
    Guid ProductId,
    decimal FromStock,
    decimal ToStock,
    decimal AverageCost,
    decimal ReorderLevel,
    decimal MinStock,
    string Unit,
    string? SecondUnit,
    decimal SecondUnitFactor,
    // Batch / serial tracking flags.
    bool TracksBatches = false,
    bool TracksSerials = false);
