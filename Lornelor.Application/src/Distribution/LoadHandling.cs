/*
 * Two MediatR handlers drive a load sheet's life after it is built: one records per-invoice
 * delivery outcomes and may close the sheet, the other cancels or reopens it. Each first checks
 * the permission, then resolves the tenant company, then loads the sheet by id within that
 * company, skipping deleted rows. Delivery outcomes live in the sheet's invoice list, which is
 * read through LoadStore and written back as JSON. Each handler saves once at the end, stamped
 * with the acting user's id.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>One delivery outcome typed in at close-out.</summary>
public sealed record LoadDeliveryInput(Guid InvoiceId, DeliveryStatus Delivery, string? Note, string? ReturnNumber);

/// <summary>
/// Close-out: the driver comes back and the clerk records, invoice by invoice, whether it was delivered
/// (and carries any return entry). With <see cref="Close"/> true the sheet then closes and the stock
/// off-loads; false just records the deliveries so far and leaves the sheet open to come back to.
/// </summary>
public sealed record CloseLoadSheetCommand(Guid Id, IReadOnlyList<LoadDeliveryInput> Deliveries, bool Close = true)
    : IRequest<Result>;

public sealed class CloseLoadSheetCommandHandler : IRequestHandler<CloseLoadSheetCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _clock;

    public CloseLoadSheetCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDateTimeProvider clock)
    {
        _db = db;
        _currentUser = currentUser;
        _clock = clock;
    }

    public async Task<Result> Handle(CloseLoadSheetCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateInvoice", "enter deliveries");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var sheet = await _db.LoadSheets.FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (sheet is null) return Result.Failure("Load sheet not found.");
        if (sheet.Status == LoadSheetStatus.Cancelled) return Result.Failure("This load sheet was cancelled.");
        // A closed sheet must first be reopened through ChangeLoadSheetCommand before deliveries
        // can change again.
        if (sheet.Status == LoadSheetStatus.Closed) return Result.Failure("This load sheet is closed; reopen it to change the deliveries.");

        // The feature toggle is checked only after the sheet is found, so a missing sheet reports
        // "not found" even when the feature is off.
        var offFeature = await DistributionGuard.OffAsync(_db, companyId, f => f.DistLoadSheets, "Load sheets", ct);
        if (offFeature is not null) return Result.Failure(offFeature);

        // Duplicate entries for one invoice collapse to the last one sent. For example, Delivered
        // then Returned for the same invoice yields Returned. Entries for invoices not on the
        // sheet are dropped, because only the sheet's own invoices are mapped below.
        var given = request.Deliveries.GroupBy(d => d.InvoiceId).ToDictionary(g => g.Key, g => g.Last());
        var invoices = LoadStore.Invoices(sheet.InvoicesJson)
            .Select(i =>
            {
                // Invoices the request doesn't mention keep their stored outcome, note and return
                // number.
                if (!given.TryGetValue(i.InvoiceId, out var d)) return i;
                // A blank note clears any earlier note, and a longer note is trimmed and cut to
                // 200 characters. A blank return number keeps the stored one, so it can't be
                // erased here.
                return i with
                {
                    Delivery = d.Delivery,
                    Note = string.IsNullOrWhiteSpace(d.Note) ? null : d.Note.Trim()[..Math.Min(200, d.Note.Trim().Length)],
                    ReturnNumber = string.IsNullOrWhiteSpace(d.ReturnNumber) ? i.ReturnNumber : d.ReturnNumber.Trim(),
                };
            })
            .ToList();

        // The check covers the merged list, including invoices left untouched by this request. A
        // save without closing may leave invoices Pending.
        if (request.Close && invoices.Any(i => i.Delivery == DeliveryStatus.Pending))
            return Result.Failure("Say how each invoice was delivered before closing the load sheet.");

        var userId = DistributionGuard.UserId(_currentUser);
        var json = System.Text.Json.JsonSerializer.Serialize(invoices);
        // The non-closing path passes the sheet's current fields back unchanged, so only the
        // invoice JSON differs.
        if (request.Close)
            sheet.Close(json, _clock.LocalNow, userId);
        else
            sheet.Update(sheet.Date, sheet.VehicleId, sheet.RouteId, sheet.SalesmanId, sheet.DriverName, sheet.Notes, json, sheet.ExtraStockJson, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}

/// <summary>
/// Change a load sheet: cancel it (refused once a return has been entered from it — reopen it to
/// change the deliveries instead; cancelling unlinks its invoices), or reopen a closed one for amending.
/// </summary>
public sealed record ChangeLoadSheetCommand(Guid Id, bool Cancel) : IRequest<Result>;

public sealed class ChangeLoadSheetCommandHandler : IRequestHandler<ChangeLoadSheetCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ChangeLoadSheetCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(ChangeLoadSheetCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateInvoice", "change load sheets");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var sheet = await _db.LoadSheets.FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (sheet is null) return Result.Failure("Load sheet not found.");
        var userId = DistributionGuard.UserId(_currentUser);

        if (request.Cancel)
        {
            // Cancelling twice succeeds without changes. A closed sheet can also be cancelled,
            // provided no return numbers were recorded on it.
            if (sheet.Status == LoadSheetStatus.Cancelled) return Result.Success();
            // A single invoice carrying a return number blocks the cancel.
            if (LoadStore.Invoices(sheet.InvoicesJson).Any(i => i.ReturnNumber is not null))
                return Result.Failure("Returns were entered from this load sheet, so it can't be cancelled. Reopen it to change the deliveries instead.");

            // Every invoice in this company linked to the sheet is detached before the sheet
            // itself is cancelled.
            foreach (var invoice in await _db.SalesInvoices
                         .Where(i => i.CompanyId == companyId && i.LoadSheetId == sheet.Id)
                         .ToListAsync(ct))
                invoice.SetLoadSheet(null);
            sheet.Cancel(userId);
        }
        else
        {
            // Only a Closed sheet can be reopened; an open or cancelled sheet is refused.
            if (sheet.Status != LoadSheetStatus.Closed) return Result.Failure("Only a closed load sheet can be reopened.");
            sheet.Reopen(userId);
        }
        // Invoice unlinks and the status change are committed in this one save.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
