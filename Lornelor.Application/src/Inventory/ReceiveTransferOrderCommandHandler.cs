/*
 * Moves the still-in-transit quantities of an issued transfer order out of the company's transit
 * warehouse, either into the destination warehouse or, for a reported short, back to the source
 * warehouse or off the books. Handle runs a fixed order: permission and tenant checks, order
 * status and date checks, then one pass over the open lines. That pass validates each line's
 * quantities and serial numbers, records paired stock movements through the inventory service and
 * updates the line. Written-off value from all lines is summed and posted as a single adjustment
 * journal. The order is then marked and saved, and returned as a DTO.
 */
using FluentValidation;

using MediatR;

using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Receives a transfer order's in-transit stock into the destination warehouse,
/// and/or writes off or sends back the short that went missing in transit.
/// </summary>
public sealed class ReceiveTransferOrderCommandHandler(
    IApplicationDbContext db,
    IInventoryService inventory,
    ICurrentUserService user,
    IDeviceService device,
    IDateTimeProvider clock,
    IAccountingService? accounting = null)
    : IRequestHandler<ReceiveTransferOrderCommand, Result<TransferOrderDto>>
{
    public async Task<Result<TransferOrderDto>> Handle(ReceiveTransferOrderCommand request, CancellationToken ct)
    {
        // Authorisation is checked before the tenant is resolved, so a user without the
        // stock-transfer permission gets the denial even when no company is in scope.
        if (PermissionGuard.Deny(user, nameof(CompanyPermissions.CanTransferStock), "receive transfer orders") is { } denied)
        {
            return Result.Failure<TransferOrderDto>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<TransferOrderDto>();
        }

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);

        var order = await TransferOrders.FindAsync(db, companyId, request.Id, ct);
        if (order is null)
        {
            return Result.Failure<TransferOrderDto>("Transfer order not found.");
        }

        // Only Issued or Partial orders still hold stock in transit. A Draft gets its own hint to
        // issue first, and every other status is reported as having nothing left to receive.
        if (order.Status is not (TransferOrderStatus.Issued or TransferOrderStatus.Partial))
        {
            return Result.Failure<TransferOrderDto>(order.Status == TransferOrderStatus.Draft
                ? $"{order.OrderNumber} hasn't been sent yet: issue it first."
                : $"{order.OrderNumber} is {TransferOrders.StatusText(order.Status).ToLowerInvariant()}; there is nothing left to receive.");
        }

        // The request's date, or the local clock when none is given, is cut to midnight, so time
        // of day never counts in the comparison with the issue date.
        var date = (request.Date ?? clock.LocalNow).Date;
        if (order.IssuedDate is { } issued && date < issued)
        {
            return Result.Failure<TransferOrderDto>($"It can't be received before it was sent ({issued:dd MMM yyyy}).");
        }

        // The user id as text is preferred and the username is only a fallback. This string is
        // passed as the actor to every movement and save below.
        var userName = user.UserId?.ToString() ?? user.Username;
        var transit = await TransferOrders.TransitWarehouseAsync(db, companyId, device.DeviceId, userName, ct);

        // Only undeleted lines with something in transit are processed, in line-number order, so
        // error messages and movements follow the order's layout.
        var lines = order.Lines.Where(l => !l.IsDeleted && l.InTransit > 0).OrderBy(l => l.LineNumber).ToList();
        var productIds = lines.Select(l => l.ProductId).ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.TracksSerials })
            .ToDictionaryAsync(p => p.Id, ct);

        var accepted = 0;
        var shortValue = 0m;
        var shortNotes = new List<string>();
        try
        {
            foreach (var line in lines)
            {
                // When a line has no entry in the request, the whole in-transit quantity is
                // received. If the same line id appears more than once, only the first entry is
                // used.
                var action = request.Quantities?.FirstOrDefault(q => q.LineId == line.Id);
                // A short is honoured only when the TransferShortages feature is on; otherwise any
                // short in the request is treated as zero.
                var shortQty = options.Features.TransferShortages ? action?.Short ?? 0m : 0m;
                // The default received quantity is whatever is in transit less the short. For
                // example, 10 in transit with a short of 2 and no explicit quantity gives 8. An
                // explicit quantity of 10 with a short of 2 totals 12 and fails the check below.
                var toReceive = action?.Quantity ?? line.InTransit - shortQty;
                products.TryGetValue(line.ProductId, out var product);
                var productName = product?.Name ?? $"Line {line.LineNumber}";

                if (toReceive < 0 || shortQty < 0)
                {
                    return Result.Failure<TransferOrderDto>("A quantity can't be below zero.");
                }

                if (toReceive + shortQty > line.InTransit)
                {
                    return Result.Failure<TransferOrderDto>(shortQty > 0
                        ? $"{productName}: received {TransferOrders.Qty(toReceive)} + short {TransferOrders.Qty(shortQty)} is more than the {TransferOrders.Qty(line.InTransit)} in transit."
                        : $"{productName}: only {TransferOrders.Qty(line.InTransit)} are in transit; more can't be received.");
                }

                // A line with nothing received and nothing short is skipped, and it is not counted
                // in accepted.
                if (toReceive == 0 && shortQty == 0)
                {
                    continue;
                }

                IReadOnlyList<string>? serials = null;
                if (options.Features.SerialNumbers && product?.TracksSerials == true)
                {
                    serials = TransferOrders.SerialsOf(action?.Serials);
                    // When the request names no serials, they are taken from the line's own sent
                    // list. Only those still in stock in the transit warehouse are used.
                    if (serials is null)
                    {
                        var sent = TransferOrders.SerialsOf(line.Serials) ?? [];
                        var fromTransit = await db.SerialNumbers.AsNoTracking()
                            .Where(s => s.CompanyId == companyId && s.ProductId == line.ProductId
                                && s.WarehouseId == transit && s.Status == SerialStatus.InStock
                                && sent.Contains(s.Serial) && !s.IsDeleted)
                            .Select(s => s.Serial)
                            .ToListAsync(ct);

                        if (fromTransit.Count < toReceive + shortQty)
                        {
                            return Result.Failure<TransferOrderDto>($"{productName}: type the serial numbers that arrived.");
                        }

                        // The first received-plus-short serials found are used. The cast to int
                        // assumes serial-tracked quantities are whole units.
                        serials = [.. fromTransit.Take((int)(toReceive + shortQty))];
                    }

                    // Typed serials must match the total units exactly, so a receipt and a short
                    // never share a list of the wrong length.
                    if (serials.Count != toReceive + shortQty)
                    {
                        return Result.Failure<TransferOrderDto>($"{productName}: {TransferOrders.Qty(toReceive + shortQty)} unit(s) but {serials.Count} serial number(s) typed.");
                    }
                }

                if (toReceive > 0)
                {
                    // The first toReceive serials go with the receipt. The rest of the list is the
                    // short, which is picked up later by Skip.
                    var receiveSerials = serials?.Take((int)toReceive).ToList();
                    // Each receipt names how much of the line is in with it, so a second equal
                    // receipt on the same day is a movement of its own, not a repeat of the first.
                    var received = $"Received on {order.OrderNumber} ({TransferOrders.Qty(line.QuantityReceived + toReceive)} of {TransferOrders.Qty(line.QuantityIssued)})";

                    // Leg 1: out of transit; leg 2: into the destination warehouse, at the cost it left transit at.
                    var left = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                        line.ProductId, transit, StockTransactionType.TransferOut, -toReceive,
                        line.UnitCost, DocumentReferenceType.TransferOrderReceipt, order.Id,
                        order.OrderNumber, received, line.BatchNo,
                        Date: date,
                        Serials: receiveSerials),
                        userName, ct);

                    // The inbound leg is costed at what the outbound leg actually issued, divided
                    // by quantity and rounded to 4 places. For example, an issue cost of 25 for 3
                    // units gives 8.3333.
                    await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                        line.ProductId, order.ToWarehouseId, StockTransactionType.TransferIn, toReceive,
                        Math.Round(left.IssueCost / toReceive, 4), DocumentReferenceType.TransferOrderReceipt, order.Id,
                        order.OrderNumber, received,
                        Date: date), userName, ct);

                    // Line quantities are updated only after both movements are recorded.
                    line.Receive(toReceive);
                }

                if (shortQty > 0)
                {
                    var remainder = serials?.Skip((int)toReceive).ToList();
                    // A blank or missing reason falls back to "short / damaged"; any other reason
                    // is trimmed.
                    var reason = string.IsNullOrWhiteSpace(action?.ShortReason) ? "short / damaged" : action.ShortReason.Trim();

                    if (action?.SendShortBack == true)
                    {
                        // Back to the source: transit -> origin, at the cost it left transit at.
                        var back = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                            line.ProductId, transit, StockTransactionType.TransferOut, -shortQty,
                            line.UnitCost, DocumentReferenceType.TransferOrderReceipt, order.Id,
                            order.OrderNumber, $"Sent back ({reason}): {order.OrderNumber}", line.BatchNo,
                            Date: date,
                            Serials: remainder),
                            userName, ct);

                        // The return leg is priced the same way as a receipt, from the issue cost
                        // of the transit outflow divided by the short quantity.
                        await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                            line.ProductId, order.FromWarehouseId, StockTransactionType.TransferIn, shortQty,
                            Math.Round(back.IssueCost / shortQty, 4), DocumentReferenceType.TransferOrderReceipt, order.Id,
                            order.OrderNumber, $"Sent back ({reason}): {order.OrderNumber}",
                            Date: date), userName, ct);

                        line.SendBack(shortQty);
                    }
                    else
                    {
                        // Written off: out of transit; its value is expensed to 5101 below.
                        var written = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                            line.ProductId, transit, StockTransactionType.Adjustment, -shortQty,
                            line.UnitCost, DocumentReferenceType.TransferOrderReceipt, order.Id,
                            order.OrderNumber, $"Written off ({reason}): {order.OrderNumber}", line.BatchNo,
                            Date: date,
                            Serials: remainder),
                            userName, ct);

                        line.WriteOffShort(shortQty, reason);
                        // The write-off is valued at the movement's issue cost. When that cost is
                        // zero or negative, quantity times the line's unit cost is used instead.
                        // Each line's value is rounded to 2 places before it is summed.
                        shortValue += Math.Round(written.IssueCost > 0 ? written.IssueCost : shortQty * line.UnitCost, 2);
                        shortNotes.Add($"{productName} {TransferOrders.Qty(shortQty)} ({reason})");
                    }
                }

                accepted++;
            }

            // Every line can pass validation yet still be skipped for zero quantities. Such a
            // request is rejected before the order is touched.
            if (accepted == 0)
            {
                return Result.Failure<TransferOrderDto>("Nothing to receive: every quantity is zero.");
            }

            // Write-offs post as one expense entry.
            if (shortValue > 0)
            {
                // An accounting service is needed only when there is written-off value. Receipts
                // and send-backs alone succeed without one.
                if (accounting is null)
                {
                    return Result.Failure<TransferOrderDto>("Writing off a shortage needs the accounts; try again.");
                }

                await accounting.EnsureDefaultAccountsAsync(companyId, userName, ct);
                var expense = await PayrollAccounts.EnsureAsync(db, companyId, "Stock Shortage and Write-offs", "5101",
                    AccountType.Expense, device.DeviceId, userName, ct);

                // Pending changes are saved before the journal is posted, which is after the
                // expense account is ensured.
                await db.SaveChangesAsync(userName, ct);

                var note = $"Transfer {order.OrderNumber}: short on arrival — {string.Join(", ", shortNotes)}";
                // The narration is cut to 480 characters, so a long list of short lines loses its
                // tail rather than failing.
                if (note.Length > 480)
                {
                    note = note[..480];
                }

                // The summed write-off is a debit to the ensured expense account and an equal
                // credit to account 1104001, so the entry balances.
                await accounting.PostJournalEntryAsync(companyId, date.Date, JournalEntryType.Adjustment, note,
                    [
                        new(expense, shortValue, 0m, note),
                        new("1104001", 0m, shortValue, note),
                    ],
                    DocumentReferenceType.TransferOrderReceipt, order.Id, order.OrderNumber, userName, ct);
            }
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            return Result.Failure<TransferOrderDto>(ex.Message);
        }

        // The third argument is true only when every undeleted line, including lines skipped
        // above, has nothing left in transit.
        order.MarkReceived(date, user.FullName ?? user.Username,
            order.Lines.Where(l => !l.IsDeleted).All(l => l.InTransit == 0), userName);

        // Tracked changes to the order and its lines are persisted here, after the loop.
        await db.SaveChangesAsync(userName, ct);

        return Result.Success(await TransferOrders.ToDtoAsync(db, order, ct));
    }
}
