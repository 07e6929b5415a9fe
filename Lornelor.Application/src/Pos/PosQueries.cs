using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Pos;

/// <summary>A parked (held) POS sale, for the held-sales screen.</summary>
public sealed record PosHeldSaleDto(
    Guid Id, string Number, string CustomerName,
    decimal Total, int Items, DateTime HeldAt, string HeldBy);

/// <summary>Held POS sales of the current company, newest first.</summary>
public record GetPosHeldSalesQuery
    : IRequest<Result<IReadOnlyList<PosHeldSaleDto>>>;

/// <summary>
/// Lists at most fifty held sales; a held sale is a POS invoice still in Draft status.
/// </summary>
public sealed class GetPosHeldSalesQueryHandler
    : IRequestHandler<GetPosHeldSalesQuery, Result<IReadOnlyList<PosHeldSaleDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetPosHeldSalesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<PosHeldSaleDto>>> Handle(
        GetPosHeldSalesQuery request, CancellationToken ct)
    {
        // Without a company in scope this returns a failure instead of querying across companies.
        if (!TenantScope.TryGetCompanyId(out var cid))
            return TenantScope.MissingCompany<IReadOnlyList<PosHeldSaleDto>>();

        // Sorting before Take keeps the newest fifty, so older held sales are not listed. Items
        // counts only non-deleted lines; HeldAt and HeldBy are the invoice's creation time and
        // user.
        var rows = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == cid && i.IsPosSale
                && i.Status == DocumentStatus.Draft && !i.IsDeleted)
            .OrderByDescending(i => i.CreatedOn)
            .Take(50)
            .Select(i => new PosHeldSaleDto(i.Id, i.InvoiceNumber, i.CustomerName,
                i.TotalAmount, i.Lines.Count(l => !l.IsDeleted), i.CreatedOn, i.CreatedBy))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<PosHeldSaleDto>>(rows);
    }
}

/// <summary>One line of a recalled held sale.</summary>
public sealed record PosRecalledLineDto(
    Guid ProductId, string Code, string Name,
    decimal Quantity, decimal UnitPrice, decimal Discount, decimal AvailableQty);

/// <summary>The reusable content of a held sale.</summary>
public sealed record PosRecalledSaleDto(
    Guid? CustomerId, string? CustomerName, decimal BillDiscount,
    IReadOnlyList<PosRecalledLineDto> Lines);

/// <summary>
/// Recall a held POS sale — returns its customer and lines so the client
/// can rebuild the cart.
/// </summary>
public record RecallPosSaleCommand(Guid Id, Guid WarehouseId)
    : IRequest<Result<PosRecalledSaleDto>>;
