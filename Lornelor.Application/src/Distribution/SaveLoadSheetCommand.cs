/*
 * Saves a load sheet in one pass. It checks permission, company and that load sheets are switched
 * on, then cleans up the requested invoices and extra stock. Next it either reopens a sheet that
 * is still out or creates a new numbered one. It then loads every invoice that was chosen or is
 * already on the sheet, checks the chosen ones, and moves the sheet link on and off invoices. Last
 * it rewrites the sheet's JSON snapshot and saves links and sheet together in a single
 * SaveChangesAsync.
 */
using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Builds (or updates) a load sheet as a snapshot of the confirmed invoices the
/// driver is taking out — plus any extra stock on the van, which needs no
/// invoice to back it. Saving one marks each chosen invoice with this sheet, so
/// it can't go on a different sheet. Route/vehicle/salesman can be
/// left blank if unknown at entry; <paramref name="ExtraStock"/> is the whole
/// set the next save should keep (not a diff), rolled up by product.
/// </summary>
public sealed record SaveLoadSheetCommand(
    Guid? Id, DateTime Date, Guid? VehicleId, Guid? RouteId,
    Guid? SalesmanId, string? DriverName, string? Notes,
    IReadOnlyList<Guid> InvoiceIds,
    IReadOnlyList<LoadExtraStock>? ExtraStock = null) : IRequest<Result<Guid>>;

public sealed class SaveLoadSheetCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    : IRequestHandler<SaveLoadSheetCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(SaveLoadSheetCommand r, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, nameof(ICurrentUserService.CanCreateInvoice), "make load sheets");
        if (denied != null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        var off = await DistributionGuard.OffAsync(db, companyId, f => f.DistLoadSheets, "Load sheets", ct);
        if (off != null) return Result.Failure<Guid>(off);

        // De-duplicated so a repeated id can't trip the count check against the database rows
        // further down.
        var ids = r.InvoiceIds.Distinct().ToList();
        // Drops rows with an empty product or a quantity of zero or less, then merges rows per
        // product, keeping the first row's other fields: P×3 and P×2 become one P×5.
        var extra = (r.ExtraStock ?? [])
            .Where(e => e.ProductId != Guid.Empty && e.Quantity > 0)
            .GroupBy(e => e.ProductId)
            .Select(g => g.First() with { Quantity = g.Sum(x => x.Quantity) })
            .ToList();
        // Fails only when both lists are empty, so a sheet carrying only extra stock is allowed.
        if (ids.Count == 0 && extra.Count == 0)
            return Result.Failure<Guid>("Tick the invoices going out on this load.");
        // The limit is counted after duplicates are removed.
        if (ids.Count > 1000) return Result.Failure<Guid>("Up to 1,000 invoices on one load sheet.");

        if (r.VehicleId is { } vid && !await db.Vehicles.AnyAsync(v => v.Id == vid && v.CompanyId == companyId && !v.IsDeleted, ct))
            return Result.Failure<Guid>("Vehicle not found.");
        if (r.RouteId is { } rid && !await db.SalesRoutes.AnyAsync(x => x.Id == rid && x.CompanyId == companyId && !x.IsDeleted, ct))
            return Result.Failure<Guid>("Route not found.");

        var userId = DistributionGuard.UserId(currentUser);
        LoadSheet sheet;
        if (r.Id is { } id)
        {
            sheet = await db.LoadSheets.FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId && !x.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(LoadSheet), id);
            // Only sheets still Out can be edited, and this is checked before any invoice is
            // touched.
            if (sheet.Status != LoadSheetStatus.Out)
                return Result.Failure<Guid>("This load sheet is closed or cancelled; reopen it to change it.");
        }
        else
        {
            sheet = new LoadSheet(companyId, await LoadStore.NextNumberAsync(db, companyId, ct), r.Date,
                device.DeviceId, userId);
            db.LoadSheets.Add(sheet);
        }

        // One query fetches both the chosen invoices and those currently linked to this sheet, so
        // ones left unticked can be unlinked below.
        var previous = await db.SalesInvoices
            .Where(i => i.CompanyId == companyId && (ids.Contains(i.Id) || i.LoadSheetId == sheet.Id))
            .ToListAsync(ct);
        var chosen = previous.Where(i => ids.Contains(i.Id)).ToList();
        // A shortfall means some id doesn't exist in this company.
        if (chosen.Count != ids.Count)
            return Result.Failure<Guid>("An invoice wasn't found.");

        // The first deleted or unconfirmed invoice fails the whole save before anything changes.
        var notConfirmed = chosen.FirstOrDefault(i => i.IsDeleted || i.Status != DocumentStatus.Confirmed);
        if (notConfirmed != null)
            return Result.Failure<Guid>($"Invoice {notConfirmed.InvoiceNumber} isn't confirmed (or was cancelled), so it can't go out.");
        // An invoice already on this same sheet passes.
        var taken = chosen.FirstOrDefault(i => i.LoadSheetId is Guid other && other != sheet.Id);
        if (taken != null)
            return Result.Failure<Guid>($"Invoice {taken.InvoiceNumber} is on another load sheet already.");

        // The old snapshot is keyed by invoice id so delivery details carry over for invoices that
        // stay.
        var before = LoadStore.Invoices(sheet.InvoicesJson).ToDictionary(i => i.InvoiceId);
        foreach (var removed in previous.Where(i => !ids.Contains(i.Id)))
            removed.SetLoadSheet(null);
        foreach (var invoice in chosen)
            invoice.SetLoadSheet(sheet.Id);

        // Rows are sorted by invoice number. A kept row keeps its delivery fields and refreshes
        // number, amount and customer name. A new row starts Pending with the remaining fields
        // null or false.
        var rows = chosen.OrderBy(i => i.InvoiceNumber)
            .Select(i => before.TryGetValue(i.Id, out var prev)
                ? prev with { Number = i.InvoiceNumber, Amount = i.TotalAmount, CustomerName = i.CustomerName }
                : new LoadInvoice(i.Id, i.InvoiceNumber, i.InvoiceDate, i.CustomerId, i.CustomerName,
                    i.TotalAmount, DeliveryStatus.Pending, null, null, false))
            .ToList();

        // The merged extra stock replaces the previous set in full.
        sheet.Update(r.Date, r.VehicleId, r.RouteId, r.SalesmanId, r.DriverName, r.Notes,
            JsonSerializer.Serialize(rows), JsonSerializer.Serialize(extra), userId);

        await db.SaveChangesAsync(userId, ct);
        return Result.Success(sheet.Id);
    }
}
