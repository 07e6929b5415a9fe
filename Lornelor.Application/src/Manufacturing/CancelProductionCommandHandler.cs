using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Manufacturing;

/// <summary>
/// Cancel a planned/released order:
///  - Draft: just soft-delete the document (nothing else happened).
///  - Otherwise: reverse every stock movement AND both GL posts,
///    back to the state before the order ran. Without reversing the physical
///    stock, a cancelled run keeps its inputs consumed and output received.
/// </summary>
public sealed class CancelProductionCommandHandler(
    IApplicationDbContext db,
    IInventoryService inventory,
    IAccountingService accounting,
    ICurrentUserService currentUser) : IRequestHandler<CancelProductionCommand, Result>
{
    public async Task<Result> Handle(CancelProductionCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanAdjustStock",
            "cancel production") is { } denied) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Filtering by company as well as id keeps an order id from another tenant from matching.
        var order = await db.ProductionOrders.FirstOrDefaultAsync(
            o => o.Id == request.OrderId && o.CompanyId == companyId && !o.IsDeleted, ct);
        if (order is null) return Result.Failure("Production order not found.");

        // Falls back to the username when no numeric user id is present, so audit stamps are never
        // empty.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Checked before the draft branch, so cancelling twice fails instead of reversing the
        // stock and GL again.
        if (order.Status == ProductionStatus.Cancelled)
            return Result.Failure("This order is cancelled already.");

        if (order.Status == ProductionStatus.Draft)
        {
            // A draft never moved stock or posted to the GL, so a soft delete is enough.
            order.IsDeleted = true;
            order.ModifiedOn = DateTime.UtcNow;
            order.ModifiedBy = userId;
            await db.SaveChangesAsync(userId, ct);
            return Result.Success();
        }

        // Reverse the stock trail: each movement is undone by an opposite one.
        try
        {
            // The list is read in full before the loop. The reversing movements carry the same
            // reference, so they are never picked up and reversed again.
            var entries = await db.StockLedgerEntries.AsNoTracking()
                .Where(l => l.CompanyId == companyId
                         && l.ReferenceId == order.Id
                         && l.ReferenceType == DocumentReferenceType.ProductionOrder
                         && !l.IsDeleted)
                .ToListAsync(ct);
            // Largest quantities first, so received output is taken back before consumed inputs
            // are returned. Each entry is undone by its negated quantity: inputs come back at their
            // original unit cost, output leaves at the cost the stock gives up now.
            var moved = 0m;
            foreach (var e in entries.OrderByDescending(m => m.Quantity))
            {
                var back = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    e.ProductId, e.WarehouseId,
                    e.Quantity > 0 ? StockTransactionType.Adjustment : StockTransactionType.Consumption,
                    -e.Quantity, e.UnitCost,
                    DocumentReferenceType.ProductionOrder, order.Id, order.DocumentNumber,
                    $"Cancelled {order.DocumentNumber}", Date: request.Date),
                    userId, ct);
                if (e.Quantity > 0) moved += Math.Round(back.IssueCost, 2) - Math.Round(e.Quantity * e.UnitCost, 2);
            }

            // What the output left at beyond (or short of) what it was made at goes to cost of stock sold.
            if (moved != 0)
                await accounting.PostJournalEntryAsync(companyId, request.Date.Date, JournalEntryType.General,
                    $"Reversal of {order.DocumentNumber} — stock cost moved since",
                    moved > 0 ? [new("5101005", moved, 0m), new("1104001", 0m, moved)]
                        : [new("1104001", -moved, 0m), new("5101005", 0m, -moved)],
                    DocumentReferenceType.Production, order.Id, order.DocumentNumber, userId, ct);

            // And reverse the GL the same way (dated at the request date, stamped
            // as a reversal of the original run).
            foreach (var overlayId in new[] { order.CompleteJournalEntryId, order.IssueJournalEntryId })
            {
                // A null id means that posting never happened, e.g. an order issued but not
                // completed.
                if (overlayId is null) continue;
                await ManufacturingStore.ReverseAsync(db, accounting, companyId,
                    overlayId.Value, request.Date,
                    $"Reversal of {order.DocumentNumber} — cancelled",
                    order.Id, order.DocumentNumber, userId, ct);
            }
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            // Only these two exception types become a failure result, and the order then stays
            // uncancelled. Any other exception propagates.
            return Result.Failure(ex.Message);
        }

        // Reached only after every stock and GL reversal has succeeded.
        order.MarkCancelled(userId);
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
