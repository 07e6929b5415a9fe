/*
 * Builds the Stock Transfer Register. It loads the company's non-deleted transfer orders dated
 * within the requested range, optionally only those touching one warehouse, then flattens their
 * non-deleted lines into sorted rows with product and warehouse names.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Inventory;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Every inter-warehouse transfer line of the company in a date range (Stock Transfer Register).</summary>
public sealed class GetTransferRegisterQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetTransferRegisterQuery, Result<IReadOnlyList<TransferRegisterRowDto>>>
{
    public async Task<Result<IReadOnlyList<TransferRegisterRowDto>>> Handle(
        GetTransferRegisterQuery request, CancellationToken ct)
    {
        // Returns a failure early when no company is in scope or the report gate refuses access.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<TransferRegisterRowDto>>();
        if (ReportGate.Refuses("TransferRegister", "Transfer Register") is { } denied) return Result.Failure<IReadOnlyList<TransferRegisterRowDto>>(denied);

        // Both bounds are cut to midnight, so an OrderDate of 5 March 00:00 still qualifies when
        // ToDate is 5 March 15:30.
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;

        IQueryable<Domain.Entities.TransferOrder> orders = db.TransferOrders
            .AsNoTracking().Include(t => t.Lines)
            .Where(t => t.CompanyId == companyId && !t.IsDeleted && t.OrderDate >= from && t.OrderDate <= to);
        // The warehouse filter keeps orders where that warehouse is either the source or the
        // destination.
        if (request.WarehouseId is { } wh) orders = orders.Where(t => t.FromWarehouseId == wh || t.ToWarehouseId == wh);

        var rows = await orders.ToListAsync(ct);
        // Product and warehouse names are resolved once for all loaded orders; missing entries
        // become empty strings below.
        var (products, warehouses) = await GetTransfersInTransitQueryHandler.NamesAsync(db, rows, ct);

        bool hide = ReportGate.HidesCosts;
        // The value is QuantityIssued × UnitCost rounded to two places with the default to-even
        // rounding, e.g. 3 × 1.255 = 3.765 → 3.76, or 0 when costs are hidden.
        return Result.Success<IReadOnlyList<TransferRegisterRowDto>>(
            rows.SelectMany(o => o.Lines, (o, l) => new { o, l })
                .Where(a => !a.l.IsDeleted)
                .Select(a => { products.TryGetValue(a.l.ProductId, out var p); return (a.o, a.l, p); })
                .Select(a => new TransferRegisterRowDto(
                    a.o.Id, a.o.OrderNumber, a.o.OrderDate, TransferOrders.StatusText(a.o.Status),
                    warehouses.GetValueOrDefault(a.o.FromWarehouseId, ""), warehouses.GetValueOrDefault(a.o.ToWarehouseId, ""),
                    a.p?.Code ?? "", a.p?.Name ?? "", a.p?.UnitOfMeasure,
                    a.l.QuantityRequested, a.l.QuantityIssued, a.l.QuantityReceived, a.l.QuantityShort, a.l.InTransit,
                    hide ? 0m : Math.Round(a.l.QuantityIssued * a.l.UnitCost, 2),
                    a.o.Purpose, a.o.IssuedDate, a.o.ReceivedDate))
                .OrderBy(r => r.OrderDate).ThenBy(r => r.OrderNumber).ThenBy(r => r.ProductName)
                .ToList());
    }
}
