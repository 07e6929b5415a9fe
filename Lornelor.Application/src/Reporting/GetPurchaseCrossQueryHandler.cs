/*
 * Builds a purchase cross report for the current company: either one supplier against every item
 * bought from it, or one item against every supplier. Handle checks the tenant and the chosen axis
 * and asks ReportGate whether the report may run and what start date applies. It then filters
 * confirmed bills, joins their lines with the invoice discount applied, and groups the rows in
 * memory. Each row carries the total quantity, the rounded net value, and the latest purchase date
 * and unit price.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetPurchaseCrossQueryHandler : IRequestHandler<GetPurchaseCrossQuery, Result<IReadOnlyList<PurchaseCrossRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetPurchaseCrossQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<IReadOnlyList<PurchaseCrossRowDto>>> Handle(
        GetPurchaseCrossQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<PurchaseCrossRowDto>>();
        }

        // EXACTLY one axis — never both, never neither
        if ((request.SupplierId is null) == (request.ProductId is null))
        {
            // This compares null-ness, so it fails when both ids are given or when neither is.
            return Result.Failure<IReadOnlyList<PurchaseCrossRowDto>>(
                "Choose a supplier or an item.");
        }

        // The gate checked depends on the axis; a non-null result is a refusal message, returned
        // as the failure.
        var refused = request.SupplierId is not null
            ? ReportGate.Refuses("SupplierItems", "One Supplier, All Items")
            : ReportGate.Refuses("ItemSuppliers", "One Item, All Suppliers");
        if (refused is not null)
        {
            return Result.Failure<IReadOnlyList<PurchaseCrossRowDto>>(refused);
        }

        // The date from ReportGate.FromAsync, not request.FromDate itself, is the lower bound
        // handed to ConfirmedBills.
        var lockDate = await ReportGate.FromAsync(_db, companyId, request.FromDate, ct);
        var bills = PurchaseReportHelpers.ConfirmedBills(_db, companyId, lockDate, request.ToDate);

        if (request.SupplierId is { } supplier)
        {
            bills = bills.Where(b => b.SupplierId == supplier);
        }

        // Line totals are net of the invoice discount, spread pro rata over the lines
        var lines =
            from l in _db.PurchaseInvoiceLines.AsNoTracking()
            join b in bills on l.PurchaseInvoiceId equals b.Id
            where !l.IsDeleted
            select new
            {
                // Example: SubTotal 200, DiscountAmount 20, LineTotal 50 gives 50 - 50*20/200 =
                // 45; the SubTotal > 0 test keeps the division from running on zero.
                b.SupplierId, b.InvoiceDate, b.CreatedOn,
                l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice,
                LineTotal = b.SubTotal > 0 && b.DiscountAmount > 0
                    ? l.LineTotal - l.LineTotal * b.DiscountAmount / b.SubTotal
                    : l.LineTotal
            };

        if (request.ProductId is { } product)
        {
            // The item filter goes on the joined lines because ProductId belongs to a line, not to
            // a bill.
            lines = lines.Where(l => l.ProductId == product);
        }

        // The query runs here, so the grouping below happens in memory.
        var data = await lines.ToListAsync(ct);

        // The party-header dictionary: resolved in a SEPARATE query,
        // not joined into the line rows
        var parties = request.SupplierId is not null
            ? new Dictionary<Guid, (string Code, string Name)>()
            : (await _db.Suppliers.AsNoTracking()
                .Where(s => s.CompanyId == companyId)
                .Select(s => new { s.Id, s.Code, s.Name })
                .ToListAsync(ct))
                .ToDictionary(s => s.Id, s => (s.Code, s.Name));

        // In supplier mode the "value" axis is the ITEM; in item mode the
        // "value" axis is the SUPPLIER
        var rows = data
            .GroupBy(l => request.SupplierId is not null ? l.ProductId : l.SupplierId)
            .Select(g =>
            {
                // The newest line by invoice date, with ties broken by creation time, supplies the
                // last date and unit price, and in supplier mode the item code and name.
                var last = g.OrderByDescending(l => l.InvoiceDate)
                    .ThenByDescending(l => l.CreatedOn).First();

                string code, name;
                if (request.SupplierId is not null)
                {
                    code = last.ProductCode;
                    name = last.ProductName;
                }
                else
                {
                    // A supplier absent from the dictionary shows an empty code and the name
                    // "Supplier".
                    var (c, n) = parties.GetValueOrDefault(g.Key, ("", "Supplier"));
                    code = c;
                    name = n;
                }

                // Value is rounded to two decimals after summing, and rows sort by value
                // descending, then by name.
                return new PurchaseCrossRowDto(
                    g.Key, code, name,
                    g.Sum(l => l.Quantity),
                    Math.Round(g.Sum(l => l.LineTotal), 2),
                    last.InvoiceDate,
                    last.UnitPrice);
            })
            .OrderByDescending(r => r.Value)
            .ThenBy(r => r.Name)
            .ToList();

        return Result.Success<IReadOnlyList<PurchaseCrossRowDto>>(rows);
    }
}
