using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// What happens to a product's batches and serial numbers when a stock movement is posted (or
/// un-posted): the procedure is common whichever movement it is.
///
/// Going IN.  A batch given by the user receives the units (a new one is opened when it doesn't
/// exist).  Otherwise, when the movement has a reference, units go back to the batches that reference
/// took them from; whatever is left over goes to the “(no batch)” bucket so on-hand quantities don't
/// depend on this being switched on.
///
/// Going OUT.  A batch given by the user must have stock and is taken first.  Then, when the movement
/// has a reference, the batches that reference brought in are taken; the rest comes from the batch
/// that expires first (then the oldest), and anything still missing from “(no batch)”.
///
/// Serial numbers: an out takes the serial numbers the document names (a document can't ship a serial
/// that's not in stock); an in puts them back in — getting one back that was never recorded adds it
/// as a new serial — and when no serials are typed, an in puts back the serials the referenced
/// document took out, as an out puts out the serials it brought in.
/// </summary>
public static class StockTracking
{
    /// <summary>Shown as the batch on stock that was never given one (switching a feature on partway through).</summary>
    public const string NoBatch = "(no batch)";

    public static IReadOnlyList<string> SplitSerials(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null! : text.Split([',', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static async Task ApplyAsync(IApplicationDbContext db, Guid companyId, CompanyOptions options, Product product, StockMovementRequest request,
        Guid ledgerEntryId, string userId, CancellationToken ct)
    {
        // A zero quantity touches neither batches nor serials.
        if (request.Quantity == 0) return;

        // Batches and serials are each gated separately by the company feature and the product
        // flag.
        if (options.Features.Batches && product.TracksBatches)
            await BatchesAsync(db, companyId, product, request, ledgerEntryId, userId, ct);

        if (options.Features.SerialNumbers && product.TracksSerials)
            await SerialsAsync(db, companyId, product, request, userId, ct);
    }

    private static async Task<List<StockBatch>> BatchesInAsync(IApplicationDbContext db, Guid companyId, Guid productId, Guid warehouseId, CancellationToken ct)
    {
        await db.StockBatches.Where(b => b.CompanyId == companyId && b.ProductId == productId && b.WarehouseId == warehouseId && !b.IsDeleted).LoadAsync(ct);
        // Reads from Local rather than the query result so batches opened earlier in this unit of
        // work, not yet saved, are included along with the stored ones just loaded.
        return [.. db.StockBatches.Local.Where(b => b.CompanyId == companyId && b.ProductId == productId && b.WarehouseId == warehouseId && !b.IsDeleted)];
    }

    private static StockBatch Find(IApplicationDbContext db, List<StockBatch> batches, Guid companyId, Product product, Guid warehouseId, string batchNo, DateTime? expiry, string userId)
    {
        // Batch numbers match ignoring case, so "a1" and "A1" are one batch.
        var batch = batches.FirstOrDefault(b => string.Equals(b.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase));
        if (batch is null)
        {
            batch = new StockBatch(companyId, product.Id, warehouseId, batchNo, expiry, product.DeviceId, userId);
            db.StockBatches.Add(batch);
            // Added to the caller's list too, so a later move to the same number in this call
            // finds it instead of opening a second one.
            batches.Add(batch);
        }
        else if (expiry.HasValue && batch.ExpiryDate is null)
            batch.SetExpiry(expiry, userId);                  // first entry with an expiry date sets it
        return batch;
    }

    private static async Task BatchesAsync(IApplicationDbContext db, Guid companyId, Product product, StockMovementRequest request,
        Guid ledgerEntryId, string userId, CancellationToken ct)
    {
        var batches = await BatchesInAsync(db, companyId, product.Id, request.WarehouseId, ct);
        var moves = new List<(StockBatch Batch, decimal Change)>();

        if (request.Quantity > 0)                                          // in — a batch:
        {
            var left = request.Quantity;
            if (!string.IsNullOrWhiteSpace(request.BatchNo))
            {
                moves.Add((Find(db, batches, companyId, product, request.WarehouseId, request.BatchNo!, request.ExpiryDate, userId), left));
                left = 0;
            }
            else if ((request.TrackingReferenceId ?? request.ReferenceId) is { } back)                  // by reference: put units back where they came from
            {
                await db.StockBatchMovements.Where(m => m.CompanyId == companyId && m.ReferenceId == back && m.ProductId == product.Id && !m.IsDeleted).LoadAsync(ct);
                // Out movements are stored negative, so the sum is negated; only batches the
                // reference took out on balance count. For example, -5 and +2 on one batch leave 3
                // to put back.
                var outs = db.StockBatchMovements.Local.Where(m => m.ReferenceId == back && m.ProductId == product.Id && !m.IsDeleted)
                    .GroupBy(m => m.BatchId)                               // how much of each batch it took out
                    .Select(g => (BatchId: g.Key, Out: -g.Sum(m => m.Quantity)))
                    .Where(x => x.Out > 0).ToList();
                foreach (var (batchId, outQty) in outs)
                {
                    // Stops once the incoming quantity is covered. For example, 7 in where the
                    // reference took 5 from A and 4 from B gives A +5 and B +2.
                    if (left <= 0) break;
                    var batch = db.StockBatches.Local.FirstOrDefault(b => b.Id == batchId) ?? await db.StockBatches.FirstOrDefaultAsync(b => b.Id == batchId, ct);
                    if (batch is not null)
                    {
                        var take = Math.Min(left, outQty);             // units back
                        // The batch is looked up again by number in the receiving warehouse and
                        // opened there with the same expiry when it is missing.
                        moves.Add((Find(db, batches, companyId, product, request.WarehouseId, batch.BatchNo, batch.ExpiryDate, userId), take));
                        left -= take;
                    }
                }
            }
            if (left > 0) moves.Add((Find(db, batches, companyId, product, request.WarehouseId, NoBatch, null, userId), left));          // whatever is left
        }
        else                                                               // out — a batch:
        {
            var left = -request.Quantity;
            if (!string.IsNullOrWhiteSpace(request.BatchNo))
            {
                // Only a named batch is rejected when it has no stock; batches in the later steps
                // are skipped instead.
                var batch = batches.FirstOrDefault(b => string.Equals(b.BatchNo, request.BatchNo!.Trim(), StringComparison.OrdinalIgnoreCase));
                if (batch is null || batch.Quantity <= 0)
                    throw new BusinessRuleViolationException("Batch", $"{product.Name}: batch {request.BatchNo!.Trim()} has no stock in this warehouse.");
                // When the named batch holds less than asked, the rest carries on to the reference
                // and expiry steps rather than failing.
                var take = Math.Min(left, batch.Quantity);
                moves.Add((batch, -take));
                left -= take;
            }
            if (left > 0 && (request.TrackingReferenceId ?? request.ReferenceId) is { } back)   // by reference: take from the batches that reference brought in
            {
                await db.StockBatchMovements.Where(m => m.CompanyId == companyId && m.ReferenceId == back && m.ProductId == product.Id && !m.IsDeleted).LoadAsync(ct);
                var ins = db.StockBatchMovements.Local.Where(m => m.ReferenceId == back && m.ProductId == product.Id && m.WarehouseId == request.WarehouseId && !m.IsDeleted)
                    .GroupBy(m => m.BatchId)                           // how much of each batch it brought in
                    .Select(g => (BatchId: g.Key, In: g.Sum(m => m.Quantity)))
                    .Where(x => x.In > 0).ToList();
                foreach (var (batchId, inQty) in ins)
                {
                    var batch = batches.FirstOrDefault(x => x.Id == batchId);
                    if (left <= 0 || batch is null || Available(batch, moves) <= 0) continue;
                    // Each take is capped by both what the reference brought in and what the batch
                    // holds now.
                    var take = Math.Min(left, Math.Min(inQty, Available(batch, moves)));
                    moves.Add((batch, -take));
                    left -= take;
                }
            }
            // Quantities change only in the final loop, so batches already picked still show their
            // old stock and what was picked is subtracted here to avoid taking it twice. A null expiry sorts
            // last.
            foreach (var batch in batches.Where(b => Available(b, moves) > 0).OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.CreatedOn))
            {
                if (left <= 0) break;
                var take = Math.Min(left, Available(batch, moves));
                moves.Add((batch, -take));
                left -= take;
            }
            // Any shortfall is taken from "(no batch)" even when it has no stock, so the out
            // always moves the full quantity.
            if (left > 0) moves.Add((Find(db, batches, companyId, product, request.WarehouseId, NoBatch, null, userId), -left));    // whatever is left
        }

        foreach (var (batch, change) in moves)
        {
            batch.Move(change, userId);
            // The row records request.ReferenceId, which is what later by-reference lookups match
            // against.
            db.StockBatchMovements.Add(new StockBatchMovement(companyId, batch.Id, product.Id, request.WarehouseId, ledgerEntryId, change, (int)request.ReferenceType,
                request.ReferenceId, request.ReferenceNumber, request.Date ?? DateTime.UtcNow, product.DeviceId, userId));
        }
    }

    private static decimal Available(StockBatch batch, List<(StockBatch Batch, decimal Change)> moves) =>
        batch.Quantity + moves.Where(m => ReferenceEquals(m.Batch, batch)).Sum(m => m.Change);

    private static async Task SerialsAsync(IApplicationDbContext db, Guid companyId, Product product, StockMovementRequest request,
        string? userId, CancellationToken ct)
    {
        var serials = request.Serials ?? [];
        var qty = Math.Abs(request.Quantity);
        // Serials are optional, but when they are typed their count must equal the units. For
        // example, 3 units with 2 serials fails, and a fractional quantity never matches.
        if (serials.Count > 0 && serials.Count != qty)
            throw new BusinessRuleViolationException("Serials", $"{product.Name}: {qty:0.##} unit(s) but {serials.Count} serial number(s) typed.");
        var back = request.TrackingReferenceId ?? request.ReferenceId;   // the movement's reference, if any
        // A single load covers both the typed serials and those the reference sent out. Local then
        // also holds rows added earlier in this unit of work.
        await db.SerialNumbers.Where(s => s.CompanyId == companyId && s.ProductId == product.Id && !s.IsDeleted
            && (serials.Contains(s.Serial) || (back != null && (s.OutReferenceId == back || s.InReferenceId == back)))).LoadAsync(ct);
        var loaded = db.SerialNumbers.Local.Where(s => s.CompanyId == companyId && s.ProductId == product.Id && !s.IsDeleted).ToList();
        var type = (int)request.ReferenceType;

        if (request.Quantity > 0)                                          // in
        {
            if (serials.Count == 0)
            {
                // Puts back up to the quantity rounded up, so 2.5 brings back 3. Without a
                // reference, nothing comes back.
                foreach (var s in loaded.Where(s => s.Status == SerialStatus.Out && back.HasValue && s.OutReferenceId == back).Take((int)Math.Ceiling(qty)))
                    s.ComeBack(request.WarehouseId, userId);             // put back the serials the reference sent out
                return;
            }
            foreach (var serial in serials)
            {
                var row = loaded.FirstOrDefault(x => string.Equals(x.Serial, serial, StringComparison.OrdinalIgnoreCase));
                if (row is null)
                    db.SerialNumbers.Add(new SerialNumber(companyId, product.Id, serial, request.WarehouseId, type,
                        request.ReferenceId, request.ReferenceNumber, request.Date ?? DateTime.UtcNow, product.DeviceId, userId));      // never recorded — it comes in as a new serial
                else if (row.Status == SerialStatus.InStock)
                    throw new BusinessRuleViolationException("Serials", $"{product.Name}: serial {serial} is in stock already.");
                else row.ComeBack(request.WarehouseId, userId);          // it was sent out earlier (kept its history)
            }
        }
        else                                                               // out
        {
            // An out with no serials typed takes out the serials the reference brought in (a
            // cancelled bill's); without a reference, no serial rows change.
            if (serials.Count == 0)
                foreach (var s in loaded.Where(s => s.Status == SerialStatus.InStock && back.HasValue && s.InReferenceId == back && s.WarehouseId == request.WarehouseId).Take((int)Math.Ceiling(qty)))
                    s.GoOut(type, request.ReferenceId, request.ReferenceNumber, request.Date ?? DateTime.UtcNow, userId);
            foreach (var serial in serials)
            {
                var row = loaded.FirstOrDefault(x => string.Equals(x.Serial, serial, StringComparison.OrdinalIgnoreCase));
                // The serial must be in stock in this same warehouse; stock elsewhere is rejected.
                if (row is null || row.Status != SerialStatus.InStock || row.WarehouseId != request.WarehouseId)
                    throw new BusinessRuleViolationException("Serials", $"{product.Name}: serial {serial} isn't in stock in this warehouse.");
                row.GoOut(type, request.ReferenceId, request.ReferenceNumber, request.Date ?? DateTime.UtcNow, userId);
            }
        }
    }
}
