/*
 * Recalls a held point-of-sale bill back to the till. The handler checks permission and the
 * company scope, then loads the caller's undeleted draft POS invoice with its lines. It reads
 * current stock for those products in the requested warehouse and checks whether the bill's
 * customer is the walk-in customer. It then soft-deletes the held invoice, writes an audit entry
 * and returns the customer, discount and ordered lines as a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

// ---------------------------------------------------------------------------
// Queries
// ---------------------------------------------------------------------------

public record GetPosQuickItemsQuery(Guid WarehouseId)
    : IRequest<Result<IReadOnlyList<PosProductDto>>>;

// ---------------------------------------------------------------------------
// Recall a held bill — load it back, soft-delete the held record
// ---------------------------------------------------------------------------

public sealed class RecallPosSaleCommandHandler
    : IRequestHandler<RecallPosSaleCommand, Result<PosRecalledSaleDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IAuditService _audit;

    public RecallPosSaleCommandHandler(
        IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    {
        _db = db;
        _me = me;
        _audit = audit;
    }

    public async Task<Result<PosRecalledSaleDto>> Handle(
        RecallPosSaleCommand request, CancellationToken ct)
    {
        // Both guards run before any database read, so an unauthorised or company-less caller
        // never touches the bill.
        if (!_me.HasPermission("CanCreateInvoice"))
            return Result.Failure<PosRecalledSaleDto>(
                "You do not have permission to process POS sales.");
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PosRecalledSaleDto>();

        var bill = await _db.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.CompanyId == companyId
                && i.IsPosSale && !i.IsDeleted, ct);

        // A bill may have been recalled at another till, or completed, while it
        // waited — a stale Held entry on the cashier's screen is simply gone.
        if (bill is null || bill.Status != DocumentStatus.Draft)
            return Result.Failure<PosRecalledSaleDto>(
                "That held bill is no longer waiting (completed or recalled at another till).");

        // Deleted lines are dropped and the rest are ordered by line number, so the till rebuilds
        // the bill in its original order.
        var lines = bill.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();
        var ids = lines.Select(l => l.ProductId).ToList();
        // A product with no stock row in this warehouse is absent from the dictionary, so the
        // returned line reports a stock of 0.
        var stock = await _db.ProductStocks.AsNoTracking()
            .Where(s => ids.Contains(s.ProductId) && s.WarehouseId == request.WarehouseId
                        && !s.IsDeleted)
            .ToDictionaryAsync(s => s.ProductId, s => s.Quantity, ct);

        // A walk-in bill comes back with a null customer id, though the stored customer name is
        // still returned.
        var isWalkIn = await _db.Customers.AsNoTracking()
            .AnyAsync(c => c.Id == bill.CustomerId && c.Code == "WALKIN", ct);

        var by = _me.UserId?.ToString() ?? _me.Username;
        // Only the invoice header is flagged deleted here; the lines were already read into memory
        // above.
        bill.IsDeleted = true;
        bill.ModifiedBy = by;
        bill.ModifiedOn = DateTime.UtcNow;
        await _db.SaveChangesAsync(by, ct);

        // The audit entry is written only after the save succeeds.
        await _audit.LogAsync(
            "POS", nameof(SalesInvoice), bill.Id, AuditAction.Update,
            $"Held bill {bill.InvoiceNumber} recalled to the till", cancellationToken: ct);

        return Result.Success(new PosRecalledSaleDto(
            isWalkIn ? null : bill.CustomerId,
            bill.CustomerName,
            bill.DiscountAmount,
            lines.Select(l => new PosRecalledLineDto(
                l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice,
                l.DiscountAmount,
                stock.GetValueOrDefault(l.ProductId))).ToList()));
    }
}
