/*
 * Lists stock still in transit between warehouses: open transfer orders (Issued or
 * PartiallyReceived, not deleted) for the current company are loaded with their lines, optionally
 * narrowed to one warehouse. Product and warehouse names are then fetched through NamesAsync. Each
 * live line with quantity in transit becomes one row, aged from the issue date, or the order date
 * when there is none. Rows come back oldest first, then by order number and product name.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Stock in Transit - Transfer Orders with quantity still in transit and its age; oldest first.</summary>
public sealed record GetTransfersInTransitQuery(Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<TransferInTransitRowDto>>>;

public sealed class GetTransfersInTransitQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    : IRequestHandler<GetTransfersInTransitQuery, Result<IReadOnlyList<TransferInTransitRowDto>>>
{
    public async Task<Result<IReadOnlyList<TransferInTransitRowDto>>> Handle(
        GetTransfersInTransitQuery request, CancellationToken ct)
    {
        // The company check runs before the report gate, so a request without a company never
        // reaches the gate.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<TransferInTransitRowDto>>();

        // The property pattern matches only a non-null refusal, which is returned as the failure.
        if (ReportGate.Refuses("TransfersInTransit", "Stock in Transit") is { } refusal)
            return Result.Failure<IReadOnlyList<TransferInTransitRowDto>>(refusal);

        var orders = db.TransferOrders
            .AsNoTracking()
            .Include(t => t.Lines)
            .Where(t => t.CompanyId == companyId && !t.IsDeleted
                     && (t.Status == TransferOrderStatus.Issued || t.Status == TransferOrderStatus.PartiallyReceived));
        // Either end matches, so the same transfer appears for both its source and its destination
        // warehouse.
        if (request.WarehouseId is { } wid)
            orders = orders.Where(t => t.FromWarehouseId == wid || t.ToWarehouseId == wid);

        // The orders are materialized first, so the name lookups only fetch ids that these orders
        // reference.
        var head = await orders.ToListAsync(ct);
        var (products, warehouses) = await NamesAsync(db, head, ct);

        // Both sides of the age are truncated to dates, so the time of day is ignored: issued on
        // the 1st with today the 4th gives 3 days.
        var today = clock.LocalNow.Date;
        var hide = ReportGate.HidesCosts;

        // Only lines with quantity still in transit.
        var rows = head
            .SelectMany(o => o.Lines.Where(l => !l.IsDeleted && l.InTransit > 0)
                .Select(l => new
                {
                    o,
                    l,
                    days = (int)(today - (o.IssuedDate ?? o.OrderDate).Date).TotalDays
                }))
            .Select(a => new
            {
                a,
                p = products.GetValueOrDefault(a.l.ProductId)
            })
            .Select(a =>
            {
                var id = a.a.o.Id;
                var orderNumber = a.a.o.OrderNumber;
                var day = (a.a.o.IssuedDate ?? a.a.o.OrderDate).Date;
                var days = a.a.days;
                var age = TransferReportData.AgeOf(a.a.days);
                // A missing warehouse or product gives an empty name, but the unit of measure
                // stays null.
                var fromName = warehouses.GetValueOrDefault(a.a.o.FromWarehouseId, "");
                var toName = warehouses.GetValueOrDefault(a.a.o.ToWarehouseId, "");
                var pcode = a.p?.Code ?? "";
                var pname = a.p?.Name ?? "";
                var uom = a.p?.UnitOfMeasure;
                var inTransit = a.a.l.InTransit;
                // When costs are hidden, both the unit cost and the value are 0. Otherwise the
                // value is in-transit quantity times unit cost, rounded to 2 decimals, for example
                // 4 × 2.5 gives 10.00.
                var unitCost = hide ? 0m : a.a.l.UnitCost;
                var valueInTransit = hide ? 0m : Math.Round(a.a.l.InTransit * a.a.l.UnitCost, 2);
                var expectedDate = a.a.o.ExpectedDate;
                // A line is overdue only when an expected date exists and is strictly before
                // today.
                var isOverdue = a.a.o.ExpectedDate is { } xd && xd < today;
                return new TransferInTransitRowDto(
                    id,
                    orderNumber,
                    day,
                    days,
                    age,
                    fromName,
                    toName,
                    pcode,
                    pname,
                    uom,
                    inTransit,
                    unitCost,
                    valueInTransit,
                    expectedDate,
                    isOverdue,
                    a.a.o.VehicleNo);
            })
            .OrderByDescending(r => r.Days)
            .ThenBy(r => r.OrderNumber)
            .ThenBy(r => r.ProductName)
            .ToList();

        return Result.Success<IReadOnlyList<TransferInTransitRowDto>>(rows);
    }

    /// <summary>
    /// Projection of a product holding just the fields a report row needs.
    /// </summary>
    internal sealed record ProductName(Guid Id, string Code, string Name, string? UnitOfMeasure);

    /// <summary>
    /// Collects distinct product ids from every line, and both warehouse ids of every order, then
    /// runs two keyed lookups. Ids with no match are simply absent from the dictionaries.
    /// </summary>
    internal static async Task<(Dictionary<Guid, ProductName>, Dictionary<Guid, string>)> NamesAsync(
        IApplicationDbContext db, IReadOnlyList<TransferOrder> orders, CancellationToken ct)
    {
        var productIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new ProductName(p.Id, p.Code, p.Name, p.UnitOfMeasure))
            .ToDictionaryAsync(p => p.Id, ct);

        var warehouseIds = orders.SelectMany(o => new[] { o.FromWarehouseId, o.ToWarehouseId }).Distinct().ToList();
        var warehouses = await db.Warehouses.AsNoTracking()
            .Where(x => warehouseIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        return (products, warehouses);
    }
}
