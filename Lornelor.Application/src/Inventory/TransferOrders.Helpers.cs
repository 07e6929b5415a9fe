using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// The branch-to-branch transfer lifecycle shared across the commands.
/// </summary>
public static class TransferOrders
{
    /// <summary>
    /// The virtual warehouse stock is parked in while it is between branches. It is created on
    /// demand rather than seeded, so a company that never transfers never sees it.
    /// </summary>
    public const string TransitWarehouseName = "In transit";

    /// <summary>Code of the virtual warehouse stock is parked in while between branches.</summary>
    public const string TransitWarehouseCode = "TRANSIT";

    public const string LossAccountName = "Stock Shortage and Write-offs";

    public static string StatusText(TransferOrderStatus status) => status switch
    {
        TransferOrderStatus.Requested => "Requested",
        TransferOrderStatus.InTransit => TransitWarehouseName,
        TransferOrderStatus.PartiallyReceived => "Part received",
        TransferOrderStatus.Received => "Received",
        _ => "Cancelled"
    };

    /// <summary>
    /// Up to two decimals and no trailing zeros, with the current culture's separators. For
    /// example, 1234.567 gives "1,234.57" and 2 gives "2".
    /// </summary>
    public static string Qty(decimal q) => q.ToString("#,0.##");

    internal static async Task<Guid> TransitWarehouseAsync(
        IApplicationDbContext db, Guid companyId, string deviceId, string by, CancellationToken ct)
    {
        // The lookup is by code, not name, and skips deleted rows, so a deleted transit warehouse
        // leads to a fresh one.
        var existing = await db.Warehouses.FirstOrDefaultAsync(
            w => w.CompanyId == companyId && !w.IsDeleted && w.Code == TransitWarehouseCode, ct);
        if (existing is not null)
        {
            return existing.Id;
        }

        var transit = new Warehouse(companyId, TransitWarehouseName, deviceId, by);
        transit.Update(null, TransitWarehouseCode, "Goods sent on a transfer order and not yet received",
            false, false, by);
        db.Warehouses.Add(transit);
        // Saving here also writes any other changes already tracked on db, not just the new
        // warehouse.
        await db.SaveChangesAsync(by, ct);
        return transit.Id;
    }

    internal static async Task<string> NextNumberAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Query filters are bypassed so every order the company ever had still counts, and a
        // number is never handed out twice. Numbers not shaped "TO-<int>" count as 0. For example,
        // TO-00041 and "X7" give TO-00042, and no orders at all gives TO-00001.
        var numbers = await db.TransferOrders.IgnoreQueryFilters()
            .Where(t => t.CompanyId == companyId)
            .Select(t => t.OrderNumber)
            .ToListAsync(ct);

        var next = numbers
            .Select(n => n.StartsWith("TO-") && int.TryParse(n[3..], out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        // D5 pads to at least five digits. Past 99999 the number simply grows to six digits.
        return $"TO-{next:D5}";
    }

    /// <summary>
    /// Reads one order the way every screen shows it - lines and both branches' stock.
    /// </summary>
    internal static async Task<TransferOrderDto> ToDtoAsync(
        IApplicationDbContext db, TransferOrder order, CancellationToken ct) =>
        (await ToDtosAsync(db, new[] { order }, ct))[0];

    /// <summary>
    /// Reads a page of orders with their stock and value - shared so the transfer list and a
    /// single order's screen agree, and so listing N orders is a fixed handful of round trips
    /// rather than three or four per order.
    /// </summary>
    internal static async Task<IReadOnlyList<TransferOrderDto>> ToDtosAsync(
        IApplicationDbContext db, IReadOnlyList<TransferOrder> orders, CancellationToken ct)
    {
        // This returns before any read, which also keeps orders[0] below from failing on an empty
        // page.
        if (orders.Count == 0)
        {
            return Array.Empty<TransferOrderDto>();
        }

        // Every order is one company's, so one options read answers for the page.
        var options = await Lornelor.Application.Features.Company.CompanyOptions.LoadAsync(
            db, orders[0].CompanyId, ct);
        // Approval is only asked for when this switch is on and the order is still Requested and
        // unapproved.
        var approval = options.Features.TransferApproval;
        var productIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name, p.UnitOfMeasure, p.ReorderLevel, p.TracksBatches, p.TracksSerials })
            .ToDictionaryAsync(p => p.Id, ct);

        var warehouseIds = orders.SelectMany(o => new[] { o.FromWarehouseId, o.ToWarehouseId }).Distinct().ToList();
        var warehouses = await db.Warehouses.AsNoTracking()
            .Where(w => warehouseIds.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);

        var stock = await db.ProductStocks.AsNoTracking()
            .Where(s => !s.IsDeleted
                        && productIds.Contains(s.ProductId)
                        && warehouseIds.Contains(s.WarehouseId))
            .Select(s => new { s.ProductId, s.WarehouseId, s.Quantity, s.AverageCost })
            .ToListAsync(ct);
        // This assumes at most one non-deleted stock row per product and warehouse. A second row
        // for the same pair makes ToDictionary throw.
        var stockByLine = stock.ToDictionary(s => (s.ProductId, s.WarehouseId));

        var today = DateTime.Today;
        return orders.Select(o =>
        {
            // Overdue applies only to orders that are still open.
            var open = o.Status is not (TransferOrderStatus.Received or TransferOrderStatus.Cancelled);
            var inFlight = o.Status is TransferOrderStatus.InTransit or TransferOrderStatus.PartiallyReceived;

            var dto = new TransferOrderDto(o.Id, o.OrderNumber, o.FromWarehouseId, warehouses.GetValueOrDefault(o.FromWarehouseId, ""),
                o.ToWarehouseId, warehouses.GetValueOrDefault(o.ToWarehouseId, ""), o.OrderDate, o.IssuedDate, o.ReceivedDate,
                o.Status, o.Notes, o.RequestedBy, o.IssuedBy, o.ReceivedBy, o.CancelReason,
                o.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).Select(l =>
                {
                    // A product or stock row that is not found leaves blank names and zero
                    // quantities rather than failing.
                    var product = products.GetValueOrDefault(l.ProductId);
                    var fromStock = stockByLine.GetValueOrDefault((l.ProductId, o.FromWarehouseId));
                    var toStock = stockByLine.GetValueOrDefault((l.ProductId, o.ToWarehouseId));
                    return new TransferOrderLineDto(l.Id, l.LineNumber, l.ProductId, product?.Code ?? "", product?.Name ?? "",
                        product?.UnitOfMeasure, l.QuantityRequested, l.QuantityIssued, l.QuantityReceived, l.UnitCost)
                    {
                        Short = l.QuantityShort,
                        ShortReason = l.ShortReason,
                        UnitName = l.UnitName,
                        UnitFactor = l.UnitFactor,
                        BatchNo = l.BatchNo,
                        Serials = l.Serials,
                        Note = l.Note,
                        FromStock = fromStock?.Quantity ?? 0m,
                        ToStock = toStock?.Quantity ?? 0m,
                        AverageCost = fromStock?.AverageCost ?? 0m,
                        ReorderLevel = product?.ReorderLevel ?? 0m,
                        TracksBatches = product?.TracksBatches ?? false,
                        TracksSerials = product?.TracksSerials ?? false
                    };
                }).ToList())
            {
                Purpose = o.Purpose,
                ExpectedDate = o.ExpectedDate,
                VehicleNo = o.VehicleNo,
                DriverName = o.DriverName,
                DriverPhone = o.DriverPhone,
                Transporter = o.Transporter,
                ChallanNo = o.ChallanNo,
                ApprovedBy = o.ApprovedBy,
                ApprovedDate = o.ApprovedDate,
                NeedsApproval = approval && o.Status == TransferOrderStatus.Requested && !o.IsApproved
            };
            // ExpectedDate is compared with the local date at midnight. For example, if expected
            // is 10 June, it is not overdue on 10 June but is on 11 June.
            dto.IsOverdue = open && o.ExpectedDate is { } expected && expected < today;
            // Time of day is dropped from IssuedDate. For example, an order issued yesterday
            // evening shows 1, and one issued today shows 0.
            dto.DaysInTransit = inFlight && o.IssuedDate is { } issuedAt
                ? (int)(today - issuedAt.Date).TotalDays
                : null;
            return dto;
        }).ToList();
    }

    /// <summary>Loads one order of the company, with its lines, for changing.</summary>
    internal static async Task<TransferOrder?> FindAsync(
        IApplicationDbContext db, Guid companyId, Guid id, CancellationToken ct) =>
        await db.TransferOrders.Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.Id == id && t.CompanyId == companyId && !t.IsDeleted, ct);

    /// <summary>
    /// Re-checks the feature switch at the endpoint, in case it changed since the screen loaded.
    /// </summary>
    internal static string? SwitchedOff(Lornelor.Application.Features.Company.CompanyOptions options) =>
        options.Features.TransferOrders
            ? null
            : "Transfer orders are switched off (Company Settings › Stock).";

    /// <summary>
    /// The serial numbers recorded on an order line. Shared so the code that writes
    /// <see cref="TransferOrderLine.Serials"/> and the code that reads it back agree on the same parse.
    /// </summary>
    internal static IReadOnlyList<string> SerialsOf(string? text) =>
        StockTracking.SplitSerials(text);
}
