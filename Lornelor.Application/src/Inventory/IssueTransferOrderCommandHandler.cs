/*
 * Issues a transfer order by taking the goods out of the source warehouse and putting them on a
 * company transit warehouse. Checks on permission, company, feature switch, order status, approval
 * and date come first. Then each undeleted line is turned into a planned move: its quantity, batch
 * and serials are fixed, and any stock shortfall is noted. Only when every line passes are the
 * moves recorded, each as a TransferOut from the source and a TransferIn to transit at the same
 * cost. Transport details, the expected date and the issued status are then set, and one
 * SaveChangesAsync ends the run.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Send the goods: the source takes the stock and it goes onto a transit
/// balance until the other end confirms it.
/// </summary>
public sealed class IssueTransferOrderCommandHandler
    : IRequestHandler<IssueTransferOrderCommand, Result<TransferOrderDto>>
{
    /// <summary>
    /// The clock gives the default send date, and the device id goes to the transit warehouse
    /// lookup.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _user;
    private readonly IDeviceService _device;
    private readonly IDateTimeProvider _clock;

    public IssueTransferOrderCommandHandler(
        IApplicationDbContext db,
        IInventoryService inventory,
        ICurrentUserService user,
        IDeviceService device,
        IDateTimeProvider clock)
    {
        _db = db; _inventory = inventory; _user = user; _device = device; _clock = clock;
    }

    public async Task<Result<TransferOrderDto>> Handle(
        IssueTransferOrderCommand request, CancellationToken ct)
    {
        // Permission is checked before anything is loaded, so a user without CanTransferStock
        // triggers no queries.
        var denied = PermissionGuard.Deny(_user, nameof(RolePermissions.CanTransferStock),
            "issue transfer orders");
        if (denied is not null) return Result.Failure<TransferOrderDto>(denied);

        // The company id scopes every later lookup, and the loaded options are reused below for
        // feature flags and the negative-stock rule.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<TransferOrderDto>();
        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        var switchedOff = TransferOrders.SwitchedOff(options);
        if (switchedOff is not null) return Result.Failure<TransferOrderDto>(switchedOff);

        var order = await TransferOrders.FindAsync(_db, companyId, request.Id, ct);
        if (order is null) return Result.Failure<TransferOrderDto>("Transfer order not found.");

        // Issuing it again would send the stock twice.
        if (order.Status != TransferOrderStatus.Ordered)
            return Result.Failure<TransferOrderDto>(
                $"{order.OrderNumber} has been {TransferOrders.StatusText(order.Status).ToLowerInvariant()} already.");

        // The supervisor signs the request off before it reaches the warehouse.
        if (options.Features.TransferApproval && !order.IsApproved)
            return Result.Failure<TransferOrderDto>(
                $"{order.OrderNumber} needs approving before it is sent.");

        // The time of day is dropped, so a send at 15:30 is dated 00:00 of that day before it is
        // compared with the order date.
        var when = (request.Date ?? _clock.LocalNow).Date;
        if (when < order.OrderDate)
            return Result.Failure<TransferOrderDto>(
                $"It can't be sent before it was asked for ({order.OrderDate:dd MMM yyyy}).");

        // LineNumber order sets the order of the stock movements and of the shortfall messages.
        var lines = order.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();

        // One query for the products and one for the source warehouse's stock,
        // whatever the number of lines on the order.
        var productIds = lines.Select(l => l.ProductId).ToList();
        // Both results are keyed by product id, and ToDictionaryAsync throws on a repeated key, so
        // one undeleted stock row per product in the source warehouse is expected.
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.TracksSerials })
            .ToDictionaryAsync(p => p.Id, ct);

        var sourceStocks = await _db.ProductStocks.AsNoTracking()
            .Where(s => productIds.Contains(s.ProductId)
                     && s.WarehouseId == order.FromWarehouseId
                     && !s.IsDeleted)
            .ToDictionaryAsync(s => s.ProductId, ct);

        // The name is only used in messages, so a missing warehouse falls back to generic wording.
        var fromName = await _db.Warehouses.AsNoTracking()
            .Where(w => w.Id == order.FromWarehouseId)
            .Select(w => w.Name).FirstOrDefaultAsync(ct) ?? "the source warehouse";

        // Moves are planned in full before any stock is written, so a validation failure in the
        // loop returns with nothing recorded.
        var moves = new List<(TransferOrderLine line, decimal qty, string? batch, IReadOnlyList<string>? serials)>();
        var shortfalls = new List<string>();

        foreach (var line in lines)
        {
            // A request entry matched by line id overrides the quantity. For example, with 10
            // requested, an override of 4 sends 4, an override of 0 skips the line, and no entry
            // sends 10.
            var q = request.Quantities?.FirstOrDefault(q => q.LineId == line.Id);
            var qty = q?.Quantity ?? line.QuantityRequested;
            if (qty < 0) return Result.Failure<TransferOrderDto>("A quantity can't be below zero.");
            if (qty == 0) continue;

            var name = products.GetValueOrDefault(line.ProductId)?.Name ?? "An item";
            // A product with no stock row counts as 0 on hand. Shortfalls are gathered for all
            // lines so that one message lists them all, unless negative stock is allowed.
            var have = sourceStocks.GetValueOrDefault(line.ProductId)?.Quantity ?? 0;
            if (!options.AllowNegativeStock && qty > have)
                shortfalls.Add($"{name}: sending {TransferOrders.Qty(qty)}, {fromName} has {TransferOrders.Qty(have)}");

            // What is going is decided now, while it is known.
            var batch = options.Features.Batches ? (q?.BatchNo ?? line.BatchNo)?.Trim() : null;
            // Serials must match the quantity exactly, but only for products that track serials.
            // For example, sending 3 with 2 serials fails.
            var serials = options.Features.SerialNumbers ? TransferOrders.SerialsOf(q?.Serials ?? line.Serials) : null;
            if (options.Features.SerialNumbers
                && products.GetValueOrDefault(line.ProductId)?.TracksSerials == true
                && (serials?.Count ?? 0) != qty)
                return Result.Failure<TransferOrderDto>(
                    $"{name}: type the {TransferOrders.Qty(qty)} serial number(s) being sent.");

            // A blank or whitespace-only batch is stored as null.
            moves.Add((line, qty, string.IsNullOrWhiteSpace(batch) ? null : batch, serials));
        }

        // This is reached only after the loop, so a negative quantity or a serial mismatch is
        // reported before any shortfall.
        if (shortfalls.Count > 0)
            return Result.Failure<TransferOrderDto>(
                "Not enough stock to send:\n• " + string.Join("\n• ", shortfalls) +
                "\nSend less, or receive more stock into " + fromName + " first.");
        // This also covers an order whose lines are all deleted.
        if (moves.Count == 0)
            return Result.Failure<TransferOrderDto>("Nothing to send: every quantity is zero.");

        // The user id is preferred as the recorded actor, with the username as fallback.
        var actor = _user.UserId?.ToString() ?? _user.Username;
        var transit = await TransferOrders.TransitWarehouseAsync(
            _db, companyId, _device.DeviceId, actor, ct);

        // Only DomainException and InvalidOperationException become a failure result, and that
        // path returns before SaveChangesAsync. Any other exception propagates.
        try
        {
            foreach (var moved in moves)
            {
                // The quantity is negated to take stock out. The unit cost is the source's average
                // cost, or 0 with no stock row. The returned IssueCost prices the transit leg.
                var out_ = await _inventory.RecordMovementAsync(companyId,
                    new StockMovementRequest(
                        ProductId: moved.line.ProductId,
                        WarehouseId: order.FromWarehouseId,
                        TransactionType: StockTransactionType.TransferOut,
                        Quantity: -moved.qty,
                        UnitCost: sourceStocks.GetValueOrDefault(moved.line.ProductId)?.AverageCost ?? 0,
                        ReferenceType: DocumentReferenceType.TransferOrder,
                        ReferenceId: order.Id, ReferenceNumber: order.OrderNumber,
                        Notes: $"Sent on {order.OrderNumber}", BatchNo: moved.batch,
                        Date: when, Serials: moved.serials),
                    actor, ct);

                // What left is what is received, so the books stay even across
                // a change of average cost while the stock was in transit.
                var averageCost = Math.Round(out_.IssueCost / moved.qty, 4);

                // The unit cost is IssueCost over quantity, rounded to 4 places: an issue cost of
                // 100 for 3 units gives 33.3333. The transit movement carries no batch or serials.
                await _inventory.RecordMovementAsync(companyId,
                    new StockMovementRequest(
                        ProductId: moved.line.ProductId,
                        WarehouseId: transit,
                        TransactionType: StockTransactionType.TransferIn,
                        Quantity: moved.qty,
                        UnitCost: averageCost,
                        ReferenceType: DocumentReferenceType.TransferOrder,
                        ReferenceId: order.Id, ReferenceNumber: order.OrderNumber,
                        Notes: $"In transit on {order.OrderNumber}", Date: when),
                    actor, ct);

                // What the document shows is what was sent.
                moved.line.Issue(moved.qty, averageCost);
                // The line's details are rewritten only when the batch changed or serials were
                // given where the line had none. Unit, factor and note are kept, and serials are
                // joined with ", ".
                if (moved.batch != moved.line.BatchNo || (moved.serials is not null && moved.line.Serials is null))
                    moved.line.SetDetails(moved.line.UnitName, moved.line.UnitFactor,
                        moved.batch,
                        moved.serials is null ? moved.line.Serials : string.Join(", ", moved.serials),
                        moved.line.Note);
            }
        }
        catch (Exception ex) when (ex is Domain.Exceptions.DomainException or InvalidOperationException)
        {
            return Result.Failure<TransferOrderDto>(ex.Message);
        }

        // Transport is touched only when at least one field is supplied, and any field left null
        // keeps the order's current value.
        if (options.Features.TransferTransport)
        {
            if (request.VehicleNo is not null || request.DriverName is not null
                || request.DriverPhone is not null || request.Transporter is not null
                || request.ChallanNo is not null)
                order.SetTransport(
                    vehicleNo: request.VehicleNo ?? order.VehicleNo,
                    driverName: request.DriverName ?? order.DriverName,
                    driverPhone: request.DriverPhone ?? order.DriverPhone,
                    transporter: request.Transporter ?? order.Transporter,
                    challanNo: request.ChallanNo ?? order.ChallanNo,
                    modifiedBy: actor);
        }
        // The expected date can't fall before the send date: sent on the 10th with the 8th
        // expected, the 10th is stored.
        if (request.ExpectedDate is { } expected)
            order.SetPlan(order.Purpose,
                expected < when ? when : expected, actor);

        // The issuer shown is the full name or, failing that, the username, while the actor id
        // goes in the audit field.
        order.MarkIssued(when,
            by: _user.FullName ?? _user.Username,
            modifiedBy: actor);
        await _db.SaveChangesAsync(actor, ct);

        // The DTO is built after the save, so it reflects the issued state.
        return Result.Success(await TransferOrders.ToDtoAsync(_db, order, ct));
    }
}
