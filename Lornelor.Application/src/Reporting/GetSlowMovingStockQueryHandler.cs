using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Implements <see cref="GetSlowMovingStockQuery"/>.
///
/// HOW: the held side reuses <c>StockReports.HeldAsync</c>.
/// Then TWO grouped passes over invoice lines:
///   1. set of products sold in the cutoff window → the "moving" exclusion;
///   2. MAX(invoice date) per remaining held product, in chunks of 2000 ids.
///
/// "Last sold" is the last INVOICE date. No qualifying invoice → null.
/// Days since is counted against the requested as-of date, or the clock's
/// local now, truncated to the date.
/// </summary>
public sealed class GetSlowMovingStockQueryHandler : IRequestHandler<GetSlowMovingStockQuery, Result<IReadOnlyList<SlowMovingRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetSlowMovingStockQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<IReadOnlyList<SlowMovingRowDto>>> Handle(
        GetSlowMovingStockQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SlowMovingRowDto>>();

        var refused = ReportGate.Refuses("SlowMovingStock", "Slow-moving Stock");
        if (refused is not null) return Result.Failure<IReadOnlyList<SlowMovingRowDto>>(refused);

        // Everything below works on whole days: a time on AsOf or on the clock is dropped, and the
        // window is the days after `since` up to and including `asOf`.
        var asOf = (request.AsOf ?? _clock.LocalNow).Date;
        var days = Math.Clamp(request.Days, 1, 3650);    // Window length in days, clamped to 1..3650.
        var since = asOf.AddDays(-days);

        // ---- 1. What is being held, and at what cost ----------------------
        var held = await StockReports.HeldAsync(_db, companyId, ct);
        // Nothing held means nothing to report, so the invoice queries are skipped.
        if (held.Count == 0)
            return Result.Success<IReadOnlyList<SlowMovingRowDto>>(Array.Empty<SlowMovingRowDto>());

        // ---- 2. Products sold lately — excluded from "slow" ---------------
        var liveInvoices = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                     && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
                     && i.InvoiceDate <= asOf);

        // Any product invoiced inside that window counts as moving and is left out of the report,
        // however little it sold.
        var recentlyMoving = await _db.SalesInvoiceLines.AsNoTracking()
            .Join(liveInvoices, line => line.SalesInvoiceId, inv => inv.Id,
                  (line, inv) => new { line, inv })
            .Where(x => !x.line.IsDeleted && x.inv.InvoiceDate > since)
            .Select(x => x.line.ProductId)
            .Distinct()
            .ToListAsync(ct);
        var recent = recentlyMoving.ToHashSet();
        var heldIds = held.Keys.Where(id => !recent.Contains(id)).ToList();

        // ---- 3. Last invoice per remaining held product, chunked ----------
        var lastSold = new Dictionary<Guid, DateTime>();
        // Chunking bounds the id list sent in each query; results from all chunks merge into one
        // dictionary.
        foreach (var chunk in heldIds.Chunk(2000))
        {
            var ids = chunk.ToList();
            var rows = await _db.SalesInvoiceLines.AsNoTracking()
                .Join(liveInvoices, line => line.SalesInvoiceId, inv => inv.Id,
                      (line, inv) => new { line, inv })
                .Where(x => !x.line.IsDeleted && ids.Contains(x.line.ProductId))
                .GroupBy(x => x.line.ProductId,
                         x => x.inv.InvoiceDate)
                .Select(g => new { ProductId = g.Key, Last = g.Max() })
                .ToListAsync(ct);
            // A held product with no qualifying invoice up to asOf gets no entry here, so its
            // last-sold date and days-since come out null.
            foreach (var r in rows) lastSold[r.ProductId] = r.Last;
        }

        // ---- 4. Code and name ---------------------------------------------
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && !p.IsService)
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToListAsync(ct);
        var byId = products.ToDictionary(p => p.Id);

        // Held ids with no matching non-deleted, non-service product of this company are dropped
        // silently.
        var rows2 = heldIds
            .Where(byId.ContainsKey)
            .Select(id =>
            {
                var p = byId[id];
                // Recent sellers were removed, so a non-null days-since is never below the window
                // length: with Days 30, a product last invoiced 45 days before asOf shows 45.
                DateTime? last = lastSold.TryGetValue(id, out var d) ? d : null;
                return new SlowMovingRowDto(
                    id, p.Code, p.Name,
                    held[id].Item1, held[id].Item2, last,
                    last is { } d0 ? (int)(asOf - d0.Date).TotalDays : null);
            })
            // Biggest lumps of money first — they are the ones worth a decision.
            .OrderByDescending(r => r.Value)
            .ThenBy(r => r.ProductCode)
            .ToList();

        return Result.Success<IReadOnlyList<SlowMovingRowDto>>(rows2);
    }
}
