using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Reverses what a posting document did to the two ledgers it touched,
/// so cancelling a sale, a purchase, a return, or a payment actually
/// puts the accounts back.
/// </summary>
/// <remarks>
/// Stock the document took out goes back at the unit cost the movement
/// carried. Stock it brought in leaves at the current average cost, or
/// at the recorded unit cost where no stock row is found. What the
/// unwind moved through the stock account is totalled and posted on the
/// cancellation; any difference from what the original entry put on the
/// stock account goes to the adjustment account.
///
/// Unless the company allows negative stock, a document whose incoming
/// quantity is no longer all in stock is refused, per product and
/// warehouse, with the shortfall.
///
/// The original entry's stock account lines are not copied back: the
/// stock side is posted from what the unwind actually moved.
/// </remarks>
internal static class DocumentReversal
{
    public static async Task<Result<Guid?>> ReverseAsync(
        IApplicationDbContext context,
        IAccountingService accounting,
        IInventoryService inventory,
        Guid companyId,
        DocumentReferenceType referenceType,
        Guid referenceId,
        string number,
        JournalEntryType entryType,
        DateTime date,
        string description,
        string userId,
        CancellationToken ct)
    {
        // Rows are read in transaction date order, so the unwind below replays the movements in
        // that order.
        var ledger = await context.StockLedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == companyId
                        && e.ReferenceType == referenceType && e.ReferenceId == referenceId
                        && !e.IsDeleted)
            .OrderBy(e => e.TransactionDate)
            .ToListAsync(ct);

        // Every live entry for the document counts, so lines from several entries are combined
        // into one reversal.
        var entry = await context.JournalEntries.AsNoTracking().Include(j => j.Lines)
            .Where(j => j.CompanyId == companyId
                && j.ReferenceType == referenceType && j.ReferenceId == referenceId
                && !j.IsDeleted)
            .ToListAsync(ct);
        var lines = entry.SelectMany(j => j.Lines).Where(l => !l.IsDeleted).ToList();

        var cancelledOn = await context.Companies.AsNoTracking().FirstAsync(c => c.Id == companyId, ct);
        if (!CompanyOptions.Parse(cancelledOn.SettingsJson).AllowNegativeStock)
        {
            // Quantity still there now, per product and warehouse, against
            // what this document brought in. Stops short at the first
            // shortfall so a document that knocks out several products
            // refuses once, not once each.
            var brought = ledger.Where(e => e.Quantity > 0)
                                .GroupBy(e => (e.ProductId, e.WarehouseId));
            foreach (var going in brought)
            {
                var qty = going.Sum(e => e.Quantity);
                var inStock = await context.ProductStocks.AsNoTracking()
                    .Where(s => s.CompanyId == companyId && s.ProductId == going.Key.ProductId
                                && s.WarehouseId == going.Key.WarehouseId && !s.IsDeleted)
                    .Select(s => s.Quantity)
                    .FirstOrDefaultAsync(ct);
                // A missing stock row reads as zero, so any incoming quantity with no row is
                // refused.
                if (inStock < qty)
                {
                    var name = await context.Products.AsNoTracking()
                        .Where(p => p.Id == going.Key.ProductId).Select(p => p.Name)
                        .FirstOrDefaultAsync(ct);
                    return Result.Failure<Guid?>(
                        $"{number} can't be cancelled: it brought in {qty:0.##} of {name}, but only {inStock:0.##} is in stock now. " +
                        "Some of the goods have been sold or moved since; record a return for what is left instead.");
                }
            }
        }

        // Every line except those on 1104001 is reversed by swapping debit and credit. Lines that
        // end up zero on both sides are dropped.
        var reversed = lines
            .Where(l => !string.Equals(l.AccountCode, "1104001", StringComparison.OrdinalIgnoreCase))
            .Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount, l.DebitAmount, l.Description, l.CostCentreId))
            .Where(l => l.DebitAmount != 0 || l.CreditAmount != 0)
            .ToList();

        // Net debit the original entries put on 1104001. For example, a purchase that debited 500
        // gives 500.
        var settlement = lines
            .Where(l => string.Equals(l.AccountCode, "1104001", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.DebitAmount - l.CreditAmount);

        // The reversed lines go through the same guard a fresh posting
        // does, so a cancellation the guard refuses is refused here too.
        var walled = await CashGuard.CheckAsync(
            context, companyId, date,
            reversed.Select(l => (l.AccountCode, l.CreditAmount - l.DebitAmount)), ct);
        // A refusal returns before any stock movement is recorded, so nothing has been changed
        // yet.
        if (walled is not null)
        {
            return Result.Failure<Guid?>(walled);
        }

        var unwindValue = 0m;
        foreach (var going in ledger)
        {
            // Rows with zero quantity fall through both branches and are skipped.
            var goingIn = going.Quantity > 0;

            if (goingIn)
            {
                // Rows already tracked by this context are checked before querying, so a row
                // loaded or changed earlier in this loop is used as tracked.
                var stillThere = context.ProductStocks.Local.FirstOrDefault(s =>
                        s.CompanyId == companyId && s.ProductId == going.ProductId
                        && s.WarehouseId == going.WarehouseId && !s.IsDeleted)
                    ?? await context.ProductStocks.FirstOrDefaultAsync(s =>
                        s.CompanyId == companyId && s.ProductId == going.ProductId
                        && s.WarehouseId == going.WarehouseId && !s.IsDeleted, ct);
                // With no stock row, the recorded unit cost is used.
                var cost = stillThere?.AverageCost ?? going.UnitCost;

                // Stock that came in leaves at the current average cost;
                // the cost actually issued is counted so the stock account
                // is settled on it below.
                var taken = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    going.ProductId, going.WarehouseId,
                    Opposite(going.TransactionType, goingIn: false), -going.Quantity, cost,
                    referenceType, referenceId, number, $"Cancel {number}",
                    TransactionDate: ReversalDates.StockDate(date, going.TransactionDate)), userId, ct);
                unwindValue -= taken.IssueCost;
            }
            else if (going.Quantity < 0)
            {
                await inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    going.ProductId, going.WarehouseId,
                    Opposite(going.TransactionType, goingIn: true), -going.Quantity, going.UnitCost,
                    referenceType, referenceId, number, $"Cancel {number}",
                    TransactionDate: ReversalDates.StockDate(date, going.TransactionDate)), userId, ct);
                // Stock that went out comes back at the unit cost the movement carried, so its
                // value is known without asking the service.
                unwindValue += (-going.Quantity * going.UnitCost);
            }
        }

        // With stock movements, the stock account takes what the unwind
        // moved, rounded to the cent; without any, the original entry's
        // stock account lines are simply reversed.
        if (ledger.Count > 0)
        {
            unwindValue = Math.Round(unwindValue, 2);
        }
        // Positive means the unwind put value back into stock and 1104001 is debited; negative
        // means it is credited.
        var settle = ledger.Count > 0
            ? unwindValue
            : -settlement;
        if (settle > 0)
        {
            reversed.Add(new JournalLineRequest(
                "1104001", settle, 0, description));
        }
        else if (settle < 0)
        {
            reversed.Add(new JournalLineRequest(
                "1104001", 0, -settle, description));
        }

        // With no ledger rows, settle is -settlement and this is zero. With rows, the example
        // purchase of 500 leaving at an average cost of 480 gives a settle of -480, so 1104001 is
        // credited 480. The adjust of 20 is credited to 5101005, which balances the 500 debit from
        // reversing the other side.
        var adjust = settle + settlement;
        if (adjust > 0)
        {
            reversed.Add(new JournalLineRequest(
                "5101005", 0, adjust,
                $"{description}: stock cost moved since"));
        }
        else if (adjust < 0)
        {
            reversed.Add(new JournalLineRequest(
                "5101005", -adjust, 0,
                $"{description}: stock cost moved since"));
        }

        // With nothing to post, changes tracked on the context are still saved, and no entry id is
        // returned.
        if (reversed.Count == 0)
        {
            await context.SaveChangesAsync(userId, ct);
            return Result.Success<Guid?>(null);
        }

        var id = await accounting.PostJournalEntryAsync(
            companyId, date, entryType, description, reversed,
            referenceType, referenceId, number, userId, ct);
        return Result.Success<Guid?>(id);
    }

    /// <summary>
    /// goingIn is the direction of the reversing movement. Types without a paired opposite become
    /// adjustments in that direction.
    /// </summary>
    private static StockTransactionType Opposite(StockTransactionType type, bool goingIn) => type switch
    {
        StockTransactionType.Sale => StockTransactionType.SaleReturn,
        StockTransactionType.SaleReturn => StockTransactionType.Sale,
        StockTransactionType.Purchase => StockTransactionType.PurchaseReturn,
        StockTransactionType.PurchaseReturn => StockTransactionType.Purchase,
        _ => goingIn ? StockTransactionType.AdjustmentAdd : StockTransactionType.AdjustmentRemove
    };
}
