/*
 * Lists a supplier's goods received notes that still have quantity left to invoice, limited to the
 * company in the current tenant scope. Three no-tracking queries load the supplier's
 * non-cancelled, non-deleted GRN headers by received date, their live lines, and the quantities on
 * live, non-cancelled purchase invoices linked to those GRNs. Each GRN's lines are then grouped by
 * product in memory, and the billed quantity is subtracted from the received quantity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

public sealed class GetUnbilledGrnsQueryHandler : IRequestHandler<GetUnbilledGrnsQuery, Result<IReadOnlyList<UnbilledGrnDto>>>
{
    private readonly Common.Interfaces.IApplicationDbContext _context;

    public GetUnbilledGrnsQueryHandler(Common.Interfaces.IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<UnbilledGrnDto>>> Handle(GetUnbilledGrnsQuery request, CancellationToken cancellationToken)
    {
        // With no company in tenant scope the handler returns an empty success rather than a
        // failure, so callers see the same result as a supplier with nothing unbilled.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return Result.Success<IReadOnlyList<UnbilledGrnDto>>(Array.Empty<UnbilledGrnDto>());
        }

        var grns = await _context.GoodsReceivedNotes
            .AsNoTracking()
            .Where(g => g.CompanyId == companyId &&
                        g.SupplierId == request.SupplierId &&
                        !g.IsDeleted &&
                        (int)g.Status != (int)DocumentStatus.Cancelled)
            .OrderBy(g => g.ReceivedDate)
            .Select(g => new
            {
                g.Id,
                g.DocumentNumber,
                g.ReceivedDate,
                g.WarehouseId
            })
            .ToListAsync(cancellationToken);

        // Returning early here skips the line and invoice queries when no GRN matches.
        if (grns.Count == 0)
        {
            return Result.Success<IReadOnlyList<UnbilledGrnDto>>(Array.Empty<UnbilledGrnDto>());
        }

        var grnIds = grns.Select(g => g.Id).ToList();
        // Ordering by line number makes each GRN's products come out in the order of their first
        // line, because grouping keeps first-seen key order.
        var lines = await _context.GoodsReceivedNoteLines
            .AsNoTracking()
            .Where(l => grnIds.Contains(l.GoodsReceivedNoteId) && !l.IsDeleted)
            .OrderBy(l => l.LineNumber)
            .Select(l => new
            {
                l.GoodsReceivedNoteId,
                l.ProductId,
                l.Quantity,
                l.LineTotal
            })
            .ToListAsync(cancellationToken);

        // Quantities already billed against these GRNs on non-cancelled,
        // non-deleted invoices.
        var billed = await _context.PurchaseInvoiceLines
            .AsNoTracking()
            .Join(_context.PurchaseInvoices.AsNoTracking(),
                  l => l.PurchaseInvoiceId,
                  i => i.Id,
                  (l, i) => new { l, i })
            .Where(x => x.i.GoodsReceivedNoteId != null &&
                        grnIds.Contains(x.i.GoodsReceivedNoteId!.Value) &&
                        !x.i.IsDeleted &&
                        !x.l.IsDeleted &&
                        (int)x.i.Status != (int)DocumentStatus.Cancelled)
            .Select(x => new
            {
                GrnId = x.i.GoodsReceivedNoteId!.Value,
                x.l.ProductId,
                x.l.Quantity
            })
            .ToListAsync(cancellationToken);

        var result = new List<UnbilledGrnDto>();
        foreach (var grn in grns)
        {
            var grnLines = lines
                .Where(l => l.GoodsReceivedNoteId == grn.Id)
                .GroupBy(l => l.ProductId)
                .Select(g =>
                {
                    // Example: a product received on two lines totalling 10 units worth 40 and 60,
                    // with 4 billed, yields quantity 6 at unit price 100 / 10 = 10. The price is
                    // averaged over all received lines, including any already billed.
                    var received = g.Sum(l => l.Quantity);
                    // Billed rows are matched on both GRN and product, so invoices for other GRNs
                    // never reduce this one.
                    var alreadyBilled = billed
                        .Where(b => b.GrnId == grn.Id && b.ProductId == g.Key)
                        .Sum(b => b.Quantity);
                    return new UnbilledGrnLineDto(
                        g.Key,
                        received - alreadyBilled,
                        received > 0
                            ? Math.Round(g.Sum(l => l.LineTotal) / received, 4)
                            : 0);
                })
                .Where(l => l.Quantity > 0)
                .ToList();

            // A GRN whose products are all fully billed, or over-billed, is left out entirely, and
            // the rest keep their received-date order.
            if (grnLines.Count > 0)
            {
                result.Add(new UnbilledGrnDto(grn.Id, grn.DocumentNumber, grn.ReceivedDate, grn.WarehouseId, grnLines));
            }
        }

        return Result.Success<IReadOnlyList<UnbilledGrnDto>>(result);
    }
}
