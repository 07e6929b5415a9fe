/*
 * Builds one load sheet for the current company as a DTO. Invoice snapshots and extra stock are
 * read from JSON stored on the sheet, and each invoice is flagged by whether its database record
 * has a posted date. Product invoice lines and extra stock are then summed per product, with
 * product records filling in codes, names and second-unit data. The query fails early when no
 * company is in scope or the sheet is missing or deleted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Loads a sheet with its invoice snapshots and resolved load-sheet totals.</summary>
public sealed class GetLoadSheetQueryHandler : IRequestHandler<GetLoadSheetQuery, Result<LoadSheetDto>>
{
    private readonly IApplicationDbContext _db;

    public GetLoadSheetQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<LoadSheetDto>> Handle(GetLoadSheetQuery request, CancellationToken ct)
    {
        // Returning here means no database query runs without a company id.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<LoadSheetDto>();
        var sheet = await _db.LoadSheets.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (sheet is null) return Result.Failure<LoadSheetDto>("Load sheet not found.");

        var names = await LoadNames.LoadAsync(_db, companyId, ct);
        var invoices = LoadStore.Invoices(sheet.InvoicesJson);
        var extra = LoadStore.Extra(sheet.ExtraStockJson);
        var ids = invoices.Select(i => i.InvoiceId).ToList();

        // Invoices already posted to FBR are flagged on the sheet.
        var posted = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && ids.Contains(i.Id) && i.FbrPostedOn != null)
            .Select(i => i.Id).ToListAsync(ct);
        // The posted flag reflects the current invoice records rather than the stored snapshot,
        // and `with` builds new records instead of changing the deserialized ones.
        invoices = invoices.Select(i => i with { FbrPosted = posted.Contains(i.InvoiceId) }).ToList();

        // Only product lines are totalled: lines with a service id or an empty product id are
        // skipped.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(x => ids.Contains(x.SalesInvoiceId) && x.ServiceId == null && x.ProductId != Guid.Empty)
            .Select(x => new { x.ProductId, x.ProductCode, x.ProductName, x.Quantity, x.LineTotal })
            .ToListAsync(ct);

        // Extra-stock products are included, so a product carried only as extra stock still
        // appears with an invoice quantity of zero.
        var productIds = lines.Select(x => x.ProductId).Concat(extra.Select(e => e.ProductId)).Distinct().ToList();
        var units = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name, p.SecondUnit, p.SecondUnitFactor, p.IsService })
            .ToDictionaryAsync(p => p.Id, ct);

        // The `!= true` test keeps products that have no product record, since their `IsService`
        // resolves to null.
        var items = productIds.Where(id => units.GetValueOrDefault(id)?.IsService != true)
            .Select(id =>
            {
                var group = lines.Where(x => x.ProductId == id).ToList();
                var unit = units.GetValueOrDefault(id);
                // For example, invoice lines of 2, 5 and 1 plus extra stock of 4 give 8 and 4. The
                // code and name come from the first invoice line, then the product record, then an
                // empty string.
                return new LoadItemTotal(
                    id,
                    group.FirstOrDefault()?.ProductCode ?? unit?.Code ?? "",
                    group.FirstOrDefault()?.ProductName ?? unit?.Name ?? "",
                    group.Sum(x => x.Quantity),
                    extra.Where(e => e.ProductId == id).Sum(e => e.Quantity),
                    unit?.SecondUnit,
                    unit?.SecondUnitFactor ?? 0,
                    group.Sum(x => x.LineTotal));
            })
            .OrderBy(i => i.Name)
            .ToList();

        // The vehicle warehouse is looked up only when the sheet has a vehicle and is null
        // otherwise.
        return Result.Success(new LoadSheetDto(
            sheet.Id, sheet.Number, sheet.Date, sheet.VehicleId,
            names.Vehicle(sheet.VehicleId), sheet.VehicleId is { } vid ? names.VehicleWarehouses.GetValueOrDefault(vid) : null,
            sheet.RouteId, names.Route(sheet.RouteId), sheet.SalesmanId,
            names.Employee(sheet.SalesmanId), sheet.DriverName, sheet.Notes, sheet.Status,
            invoices, extra, items,
            sheet.OutTransferNumber, sheet.BackTransferNumber, sheet.ClosedOn));
    }
}
