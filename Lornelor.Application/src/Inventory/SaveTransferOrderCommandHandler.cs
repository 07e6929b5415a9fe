/*
 * Saves a stock transfer order. It either creates a new request or rebuilds the lines of one still
 * in Requested status. It checks permission, company, feature switches and both warehouses, then
 * turns the request lines into merged lines in base quantities. It builds or updates the
 * TransferOrder, may alert approvers, and writes everything in the one SaveChangesAsync at the end
 * before returning the DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// The notifier is optional and is only passed on to the approval-alert helpers.
/// </summary>
public sealed class SaveTransferOrderCommandHandler(
    IApplicationDbContext db, ICurrentUserService user, IDeviceService device, IDateTimeProvider clock,
    Verification.Notifier? notifier = null)
    : IRequestHandler<SaveTransferOrderCommand, Result<TransferOrderDto>>
{
    public async Task<Result<TransferOrderDto>> Handle(SaveTransferOrderCommand request, CancellationToken ct)
    {
        // Permission is checked before the company scope, so a user without the right is refused
        // even when no company is selected.
        if (PermissionGuard.Deny(user, "CanTransferStock", "make transfer orders") is { } denied)
            return Result.Failure<TransferOrderDto>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<TransferOrderDto>();

        // These options also decide later whether batch, serial, transport and approval data are
        // used.
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (TransferOrders.SwitchedOff(options) is { } off)
            return Result.Failure<TransferOrderDto>(off);
        if (request.FromWarehouseId == request.ToWarehouseId)
            return Result.Failure<TransferOrderDto>("Choose two different warehouses: the one sending and the one receiving.");

        // Both warehouses are this company's, and not the system's In transit one.
        var codes = await db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted && (w.Id == request.FromWarehouseId || w.Id == request.ToWarehouseId))
            .Select(w => w.Code).ToListAsync(ct);
        // The two ids already differ, so a count of 2 means both exist, belong to this company and
        // are not deleted; a foreign or deleted warehouse drops the count to 1 or 0.
        if (codes.Count != 2)
            return Result.Failure<TransferOrderDto>("Choose the warehouse sending and the one receiving.");
        if (codes.Contains("TRANSIT"))
            return Result.Failure<TransferOrderDto>("The In transit warehouse is kept by LORNELOR; choose a real warehouse.");

        // Negative quantities are refused; lines without a quantity are left out.
        if (request.Lines.Any(l => l.Quantity < 0))
            return Result.Failure<TransferOrderDto>("A quantity can't be below zero.");
        // Distinct ids are compared with the found products below, so the same product on several
        // lines is allowed.
        var ids = request.Lines.Where(l => l.Quantity > 0).Select(l => l.ProductId).Distinct().ToList();
        if (ids.Count == 0) return Result.Failure<TransferOrderDto>("Add at least one item with a quantity.");

        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.CompanyId == companyId && !p.IsDeleted)
            .Select(p => new { p.Id, p.Name, p.IsService, p.SecondUnit, p.SecondUnitFactor })
            .ToDictionaryAsync(p => p.Id, ct);
        // For example, 3 ids of which one is deleted give 2 products, and the save fails.
        if (products.Count != ids.Count) return Result.Failure<TransferOrderDto>("An item on the order was not found. Pick it again.");
        var service = products.Values.FirstOrDefault(p => p.IsService);
        if (service != null) return Result.Failure<TransferOrderDto>($"{service.Name} is a service: it has no stock to transfer.");

        // A unit the item defines stores the base quantity plus the chosen unit label.
        var lines = request.Lines.Where(l => l.Quantity > 0).Select(l =>
        {
            var p = products[l.ProductId];
            // The second unit applies only when the trimmed name matches it case-insensitively and
            // its factor is positive; any other unit name falls back to the base unit with factor
            // 1.
            var unit = !string.IsNullOrWhiteSpace(l.UnitName)
                       && p.SecondUnitFactor > 0 && string.Equals(l.UnitName.Trim(), p.SecondUnit?.Trim(), StringComparison.OrdinalIgnoreCase);
            var factor = unit ? p.SecondUnitFactor : 1m;
            // For example, 3 Box with a factor of 12 stores Qty 36, UnitName Box and Factor 12;
            // batch and serial are dropped when their feature is off.
            return (l.ProductId, Qty: l.Quantity * factor, UnitName: unit ? p.SecondUnit : null, Factor: factor,
                    BatchNo: options.Features.Batches ? l.BatchNo?.Trim() : null,
                    SerialNo: options.Features.SerialNumbers ? l.Serials?.Trim() : null,
                    l.Note);
        });
        // Lines with the same product, unit, batch, serial and note merge and their base
        // quantities add: 2 and 3 of one item give one line of 5. A null and an empty batch share
        // a key, and the first line's values are kept.
        var cmd = lines.GroupBy(l => (l.ProductId, l.UnitName, l.BatchNo ?? "", l.SerialNo ?? "", l.Note ?? ""))
                       .Select(g => (g.Key.ProductId, Qty: g.Sum(x => x.Qty), g.Key.UnitName, g.First().Factor, g.First().BatchNo, g.First().SerialNo, g.First().Note))
                       .ToList();

        // The saving user and device are recorded, never asked for.
        var by = user.UserId?.ToString() ?? user.Username;
        // Only the date part is kept, defaulting to the clock's local today.
        var date = (request.Date ?? clock.LocalNow).Date;
        // Both sides are compared as dates, so a same-day expected arrival is accepted.
        if (request.ExpectedDate is { } due && due.Date < date)
            return Result.Failure<TransferOrderDto>($"The expected arrival can't be before the date asked ({date:dd MMM yyyy}).");

        // The line that was standing before; it re-opens for approval when it is meant to.
        var wasApproved = false;
        TransferOrder doc;
        if (request.Id is { } id)
        {
            var existing = await TransferOrders.FindAsync(db, companyId, id, ct);
            if (existing is null) return Result.Failure<TransferOrderDto>("Transfer order not found.");
            // Once an order has left Requested, it can't be edited here.
            if (existing.Status != TransferOrderStatus.Requested)
                return Result.Failure<TransferOrderDto>(
                    $"{existing.OrderNumber} is {TransferOrders.StatusText(existing.Status).ToLowerInvariant()}; only a request not yet issued can be changed.");
            // This is read before Change, so the alert decision uses the approval state the order
            // had when loaded.
            wasApproved = existing.IsApproved;

            // Replace the document's lines; the old ones are soft deleted.
            existing.Change(request.FromWarehouseId, request.ToWarehouseId, date, request.Notes, by);
            // Old lines stay in the collection, marked deleted, so the numbering below continues
            // after them.
            foreach (var old in existing.Lines) old.IsDeleted = true;
            doc = existing;
        }
        else
        {
            // The creator's name and device are set only when an order is created.
            doc = new TransferOrder(companyId, await TransferOrders.NextNumberAsync(db, companyId, ct),
                                    request.FromWarehouseId, request.ToWarehouseId, date, request.Notes,
                                    user.FullName ?? user.Username, device.DeviceId, by);
            db.TransferOrders.Add(doc);
        }

        doc.SetPlan(request.Purpose, request.ExpectedDate, by);
        if (options.Features.TransferTransport)
            doc.SetTransport(request.VehicleNo, request.DriverName, request.DriverPhone, request.Transporter, request.ChallanNo, by);

        var number = doc.Lines.Select(l => l.LineNumber).DefaultIfEmpty(0).Max();
        foreach (var l in cmd)
        {
            var line = new TransferOrderLine(doc.Id, ++number, l.ProductId, l.Qty, device.DeviceId, by);
            line.SetDetails(l.UnitName, l.Factor, l.BatchNo, l.SerialNo, l.Note);
            doc.AddLine(line);
            // Only for an edited order is each new line also added to its set directly.
            if (request.Id is not null) db.TransferOrderLines.Add(line);
        }

        // A new request, or an approved one that changed, asks for approval; a
        // request still waiting was already told.
        if (options.Features.TransferApproval && (request.Id is null || wasApproved)
            && await Verification.ApprovalAlerts.OnAsync(db, notifier, companyId, ct))
        {
            // These ids were already checked against the company above; a missing name prints as
            // empty in the message.
            var names = await db.Warehouses.AsNoTracking()
                .Where(w => w.Id == request.FromWarehouseId || w.Id == request.ToWarehouseId)
                .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
            // The count in the message is the number of merged lines, not of request lines.
            await Verification.ApprovalAlerts.TellAsync(notifier, companyId,
                await Verification.ApprovalAlerts.PeopleWhoMayAsync(db, companyId, "CanApproveTransfers", ct),
                user.UserId,
                $"Transfer {doc.OrderNumber} waiting for approval",
                $"{user.FullName ?? user.Username} {(request.Id is null ? "asks for" : "changed the request for")} " +
                $"{cmd.Count} item(s) from {names.GetValueOrDefault(request.FromWarehouseId)} " +
                $"to {names.GetValueOrDefault(request.ToWarehouseId)}" +
                (request.Purpose is { Length: > 0 } p ? $" ({p.Trim()})" : "") + ". Approve it in Items › Transfer Orders.",
                "items-transfer-orders", doc.Id, by, ct);
        }

        // This one save commits the header changes, the soft-deleted lines and the new lines
        // together.
        await db.SaveChangesAsync(by, ct);
        // The DTO is built only after the save has succeeded.
        return Result.Success(await TransferOrders.ToDtoAsync(db, doc, ct));
    }
}
