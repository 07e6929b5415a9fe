/*
 * Cancels a transfer order that is neither received nor already cancelled, returning whatever is
 * still in transit to the source warehouse. The handler checks permission and tenant, loads the
 * order and validates the cancellation date. Then, for each line with units in transit, it records
 * two stock movements through the inventory service: a transfer-out from the transit warehouse,
 * carrying any matching serials, and an adjustment into the source. Lines are marked sent back,
 * the order is marked cancelled, and one save commits the changes before the order's DTO is
 * returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Cancels an open transfer order: whatever units are still in transit go back from the transit warehouse to
/// the source, serials included, and the reason is recorded.
/// </summary>
public record CancelTransferOrderCommand(Guid Id, string? Reason = null, DateTime? Date = null)
    : IRequest<Result<TransferOrderDto>>, IAllOrNothing, IPostsToBooks
{
    /// <summary>The cancellation's date (defaults to today).</summary>
    public DateTime? PostingDate => Date;
}

public sealed class CancelTransferOrderCommandHandler(
    IApplicationDbContext db,
    IInventoryService inventory,
    ICurrentUserService user,
    IDeviceService device,
    IDateTimeProvider clock)
    : IRequestHandler<CancelTransferOrderCommand, Result<TransferOrderDto>>
{
    public async Task<Result<TransferOrderDto>> Handle(CancelTransferOrderCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(user, "CanTransferStock", "cancel transfer orders");
        if (denied is not null) return Result.Failure<TransferOrderDto>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<TransferOrderDto>();

        var order = await TransferOrders.FindAsync(db, companyId, request.Id, ct);
        if (order is null) return Result.Failure<TransferOrderDto>("Transfer order not found.");
        if (order.Status is TransferOrderStatus.Received or TransferOrderStatus.Cancelled)
            return Result.Failure<TransferOrderDto>(
                $"{order.OrderNumber} is {TransferOrders.StatusText(order.Status).ToLowerInvariant()}; it can't be cancelled.");
        // Defaults to the clock's local today, and the time is dropped so the comparison with
        // IssuedDate is by day; for example, an order issued 10 Mar with a cancellation dated 9
        // Mar fails.
        var date = (request.Date ?? clock.LocalNow).Date;
        // A sent order's stock already left the books — you can't cancel it dated before it went.
        if (order.IssuedDate is { } issuedOn && date < issuedOn)
            return Result.Failure<TransferOrderDto>($"It can't be cancelled before it was sent ({issuedOn:dd MMM yyyy}).");
        var by = user.UserId?.ToString() ?? user.Username;

        // Only undeleted lines with a positive InTransit need stock moved back; when there are
        // none, for example an order that was never sent, the order is just marked cancelled.
        var back = order.Lines.Where(l => !l.IsDeleted && l.InTransit > 0).ToList();
        if (back.Count > 0)
        {
            var transit = await TransferOrders.TransitWarehouseAsync(db, companyId, device.DeviceId, by, ct);
            var productIds = back.Select(l => l.ProductId).ToList();
            // Serial-tracking products among these lines are found in one query, so each line only
            // checks membership in this list.
            var serialItems = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id) && p.TracksSerials).Select(p => p.Id).ToListAsync(ct);

            try
            {
                foreach (var line in back)
                {
                    // InTransit is always positive here because of the filter above, so dividing
                    // the returned IssueCost by it is safe; an IssueCost of 1000 for 3 units gives
                    // a unit cost of 333.3333.
                    var quantity = line.InTransit;
                    IReadOnlyList<string>? serials = null;
                    if (serialItems.Contains(line.ProductId))
                    {
                        // When the line's stored serial list gives null, serials stays null.
                        // Otherwise only serials still in stock in the transit warehouse are
                        // passed on.
                        var sent = TransferOrders.SerialsOf(line.Serials);
                        if (sent is not null)
                            serials = await db.SerialNumbers.AsNoTracking()
                                .Where(s => s.CompanyId == companyId && s.ProductId == line.ProductId
                                    && s.WarehouseId == transit && s.Status == SerialStatus.InStock && sent.Contains(s.Serial) && !s.IsDeleted)
                                .Select(s => s.Serial).ToListAsync(ct);
                    }

                    // Dated with the cancellation: out of the transit warehouse, back into the source.
                    var left = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(line.ProductId, transit,
                        StockTransactionType.TransferOut, -quantity, line.UnitCost,
                        DocumentReferenceType.TransferOrder, order.Id, order.OrderNumber,
                        $"Sent back: {order.OrderNumber} cancelled", BatchNo: line.BatchNo,
                        Date: date,
                        Serials: serials is { Count: > 0 } ? serials : null), by, ct);
                    // The source gets back the same quantity at the cost it left transit at, as a
                    // positive adjustment with no batch or serials attached.
                    await inventory.RecordMovementAsync(companyId, new StockMovementRequest(line.ProductId, order.FromWarehouseId,
                        StockTransactionType.Adjustment, quantity, Math.Round(left.IssueCost / quantity, 4),
                        DocumentReferenceType.TransferOrder, order.Id, order.OrderNumber,
                        $"Sent back: {order.OrderNumber} cancelled",
                        Date: date), by, ct);

                    // Called only after both movements have been recorded, so a movement that
                    // throws leaves this line's in-transit quantity unchanged.
                    line.SendBackRest();
                }
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                // Returning here skips MarkCancelled and the save.
                return Result.Failure<TransferOrderDto>(ex.Message);
            }
        }

        order.MarkCancelled(request.Reason, by);
        // This single save commits the changes to each line and the order's cancelled status
        // together, attributed to the same user.
        await db.SaveChangesAsync(by, ct);
        return Result.Success(await TransferOrders.ToDtoAsync(db, order, ct));
    }
}
