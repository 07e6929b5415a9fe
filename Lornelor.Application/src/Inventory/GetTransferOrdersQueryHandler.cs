/*
 * Lists the current company's transfer orders with their lines, narrowed by optional filters and a
 * free-text search, then maps them to DTOs. The handler first resolves the company from
 * TenantScope and returns the missing-company failure if there is none. Every supplied filter adds
 * another Where, so all of them must match together. Results come newest first, are capped at 500,
 * and are converted by TransferOrders.ToDtosAsync.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public record GetTransferOrdersQuery(bool OpenOnly = false) : IRequest<Result<IReadOnlyList<TransferOrderDto>>>
{
    public TransferOrderStatus? Status { get; init; }
    public Guid? WarehouseId { get; init; }
    public DateTime? FromDate { get; init; }
    public DateTime? ToDate { get; init; }
    /// <summary>Server-side code/name/title search. Product name/code is resolved first because
    /// lines reference products, while order numbers are strings on the header.</summary>
    public string? Search { get; init; }
}

public sealed class GetTransferOrdersQueryHandler : IRequestHandler<GetTransferOrdersQuery, Result<IReadOnlyList<TransferOrderDto>>>
{
    private readonly IApplicationDbContext db;

    public GetTransferOrdersQueryHandler(IApplicationDbContext db) => this.db = db;

    public async Task<Result<IReadOnlyList<TransferOrderDto>>> Handle(GetTransferOrdersQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<TransferOrderDto>>();

        var query = db.TransferOrders.AsNoTracking()
            .Include(t => t.Lines)
            .Where(t => t.CompanyId == companyId && !t.IsDeleted);

        // This combines with Status, so OpenOnly together with Status = Confirmed returns nothing.
        if (request.OpenOnly)
            query = query.Where(t => t.Status != TransferOrderStatus.Confirmed && t.Status != TransferOrderStatus.Cancelled);
        if (request.Status is { } status)
            query = query.Where(t => t.Status == status);
        // Matches orders where the warehouse is either the source or the destination.
        if (request.WarehouseId is { } w)
            query = query.Where(t => t.FromWarehouseId == w || t.ToWarehouseId == w);
        // Both bounds drop the time part of the input. A ToDate of 15:00 on the 5th becomes
        // midnight on the 5th, so orders stamped later that day are excluded.
        if (request.FromDate is { } from)
            query = query.Where(t => t.OrderDate >= from.Date);
        if (request.ToDate is { } to)
            query = query.Where(t => t.OrderDate <= to.Date);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var term = request.Search.Trim().ToLower();
            // productIds is not run on its own. It stays a query and is composed into the main
            // query as a subquery.
            var productIds = db.Products
                .Where(p => p.CompanyId == companyId && (p.Name.ToLower().Contains(term) || p.Code.ToLower().Contains(term)))
                .Select(p => p.Id);
            // Nullable header fields are null-checked first. Lines match only if they are not
            // deleted.
            query = query.Where(t =>
                t.OrderNumber.ToLower().Contains(term) ||
                (t.Purpose != null && t.Purpose.ToLower().Contains(term)) ||
                (t.Notes != null && t.Notes.ToLower().Contains(term)) ||
                (t.VehicleNo != null && t.VehicleNo.ToLower().Contains(term)) ||
                (t.ChallanNo != null && t.ChallanNo.ToLower().Contains(term)) ||
                t.Lines.Any(l => !l.IsDeleted && productIds.Contains(l.ProductId)));
        }

        var orders = await query
            .OrderByDescending(t => t.OrderDate)
            .ThenByDescending(t => t.OrderNumber)
            .Take(500)   // safety cap; the list is a working surface, not an archive export.
            .ToListAsync(ct);

        return Result.Success(await TransferOrders.ToDtosAsync(db, orders, ct));
    }
}
