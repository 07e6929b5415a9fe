namespace Lornelor.Application.Features.Inventory;

public sealed record TransferOrderLineDto(
    Guid Id,
    int LineNumber,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    string Unit,
    decimal Requested,
    decimal Issued,
    decimal Received,
    decimal UnitCost)
{
    public decimal Short { get; init; }
    public string? ShortReason { get; init; }
    /// <summary>The unit this line was ordered in and its factor, carried through.</summary>
    public string? UnitName { get; init; }
    public decimal UnitFactor { get; init; } = 1m;
    public string? BatchNo { get; init; }
    public string? Serials { get; init; }
    public string? Note { get; init; }
    // the screen’s stock and price columns — live, against the warehouse this line leaves and the one it arrives at
    public decimal FromStock { get; init; }
    public decimal ToStock { get; init; }
    public decimal AverageCost { get; init; }
    public decimal ReorderLevel { get; init; }
    // whether the product is batch- or serial-tracked, so the receiving step can ask for the details
    public bool TracksBatches { get; init; }
    public bool TracksSerials { get; init; }

    /// <summary>
    /// Issued 10, received 7 and short 1 leave 2 in transit.
    /// </summary>
    public decimal InTransit => Issued - Received - Short;
    /// <summary>
    /// A factor of zero or below leaves Requested unconverted, which avoids dividing by zero; 24 at
    /// factor 12 gives 2.
    /// </summary>
    public decimal RequestedInUnit => UnitFactor > 0 ? Math.Round(Requested / UnitFactor, 4) : Requested;
    /// <summary>
    /// The per-unit cost used for valuation: the line's UnitCost once anything has
    /// been issued, otherwise the product’s average cost.
    /// </summary>
    public decimal Cost => Issued > 0 ? UnitCost : AverageCost;
    /// <summary>
    /// Before issue this values Requested at AverageCost, and after issue it values Issued at
    /// UnitCost, rounded to two places.
    /// </summary>
    public decimal Value => Math.Round((Issued > 0 ? Issued : Requested) * Cost, 2);
    /// <summary>
    /// Flagged only while nothing has been issued.
    /// </summary>
    public bool ShortOfStock => Issued == 0 && Requested > FromStock;
}
