using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Landed costs — casting freight, insurance, clearing and other handling costs into the stock
/// on hand, so goods carry what they really cost.
///
/// A charge is spread over the purchases it is raised against. Only the part that falls on goods
/// still held in stock raises their average cost; the rest falls to cost of sales.
/// </summary>
public static class LandedCostWork
{
    /// <summary>
    /// A landed-cost bill's number — the purchase's own number behind a CH- mark.
    /// </summary>
    public static string BillChargesNumber(string billNumber) => "CH-" + billNumber;

    /// <summary>
    /// Whether a document is a bill charges — recorded on a bill, rather than as a standalone
    /// cost on its own number.
    /// </summary>
    public static bool IsBillCharges(LandedCost doc) => doc.DocumentNumber.StartsWith("CH-", StringComparison.Ordinal);

    /// <summary>
    /// The landed costs that name a purchase among the purchases they were spread over.
    /// </summary>
    public static async Task<List<LandedCost>> OnBillAsync(
        IApplicationDbContext db, Guid companyId, Guid billId, CancellationToken ct)
    {
        // A plain text match on the id in its default Guid format. It finds a document only if
        // PurchasesJson holds ids written the same way.
        var key = billId.ToString();
        return await db.LandedCosts
            .Where(l => l.CompanyId == companyId && !l.IsDeleted && l.PurchasesJson.Contains(key))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Posts a landed cost: spreads the charges over the goods on the given purchases, raises
    /// the cost of what is still in stock (the rest goes to cost of sales), books the entry —
    /// stock, cost of sales and claimable input tax against each charge's payable — and puts
    /// what is owed onto the suppliers' balances. <paramref name="number"/> is the document's
    /// number when the caller has one (a bill's charges); otherwise the next LCV- number is used.
    /// </summary>
    public static async Task<Result<Guid>> PostAsync(
        IApplicationDbContext db, IAccountingService accounting, Guid companyId, string userId, string deviceId,
        DateTime date, IReadOnlyList<Guid> purchaseIds, IReadOnlyList<LandedCharge> charges, LandedSpread spread,
        string? notes, string? number, CancellationToken ct)
    {
        var ids = (purchaseIds ?? []).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return Result.Failure<Guid>("Choose the purchases the costs came on.");
        if (charges is not { Count: > 0 }) return Result.Failure<Guid>("Add at least one charge.");
        if (charges.Any(c => c.Amount < 0 || c.SalesTax < 0))
            return Result.Failure<Guid>("A charge can't be negative.");
        if (charges.Any(c => string.IsNullOrWhiteSpace(c.Description)))
            return Result.Failure<Guid>("Describe each charge.");

        // Each charge credits its own account, or the supplier's payable when it is owed to a
        // supplier; the supplier's name is carried on the charge for the statements.
        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && !a.IsGroup)
            .Select(a => a.Code).ToListAsync(ct);
        var supplierIds = charges.Where(c => c.SupplierId.HasValue).Select(c => c.SupplierId!.Value).Distinct().ToList();
        var suppliers = await db.Suppliers
            .Where(s => supplierIds.Contains(s.Id) && s.CompanyId == companyId && !s.IsDeleted)
            .ToDictionaryAsync(s => s.Id, ct);
        var kept = new List<LandedCharge>();
        foreach (var c in charges)
        {
            var code = Blank(c.CreditAccountCode);
            Domain.Entities.Supplier? supplier = null;
            if (c.SupplierId is { } sid && !suppliers.TryGetValue(sid, out supplier))
                return Result.Failure<Guid>($"The supplier on \"{c.Description.Trim()}\" wasn't found.");
            code ??= supplier is null ? null : "2101001";
            if (code is null)
                return Result.Failure<Guid>($"Choose the account \"{c.Description.Trim()}\" is paid from or owed in.");
            if (!accounts.Contains(code))
                return Result.Failure<Guid>($"Account {code} on \"{c.Description.Trim()}\" isn't an account you can post to.");
            kept.Add(c with
            {
                Description = c.Description.Trim(),
                CreditAccountCode = code,
                Supplier = supplier?.Name ?? Blank(c.Supplier),
                BillNumber = Blank(c.BillNumber),
            });
        }

        var total = kept.Sum(c => c.ToCost);
        if (total <= 0) return Result.Failure<Guid>("Enter the charges' amounts.");

        var (purchases, allocation) = await AllocateAsync(db, companyId, ids, total, spread, ct);
        if (purchases.Count != ids.Count) return Result.Failure<Guid>("A purchase on the list wasn't found.");
        // With no goods (or no basis to weigh them by) nothing takes a share.
        if (allocation.Count == 0 || allocation.Sum(a => a.Share) != total)
            return Result.Failure<Guid>("Those purchases carry no goods to spread the cost over.");

        var docNumber = Blank(number) ?? await NextNumberAsync(db, companyId, ct);
        var payable = kept.Sum(c => c.Payable);
        var doc = new LandedCost(companyId, docNumber, date, notes,
            JsonSerializer.Serialize(purchases), JsonSerializer.Serialize(kept),
            JsonSerializer.Serialize(allocation), payable, deviceId, userId);
        db.LandedCosts.Add(doc);

        // The goods still held take their share into their cost; the rest was sold already.
        await AdjustCostAsync(db, companyId, allocation, 1, userId, date.Date, doc.Id, docNumber, deviceId, ct);
        foreach (var owed in kept.Where(c => c.SupplierId.HasValue).GroupBy(c => c.SupplierId!.Value))
            suppliers[owed.Key].AdjustBalance(owed.Sum(c => c.Payable), userId);
        await db.SaveChangesAsync(userId, ct);

        var toStock = allocation.Sum(a => a.ToStock);
        var toSales = allocation.Sum(a => a.ToCostOfSales);
        var inputTax = kept.Sum(c => c.InputTax);
        var lines = new List<JournalLineRequest>();
        if (toStock != 0) lines.Add(new JournalLineRequest("1104001", toStock, 0m, "Landed cost on stock held"));
        if (toSales != 0) lines.Add(new JournalLineRequest("5101005", toSales, 0m, "Landed cost on stock already sold"));
        if (inputTax != 0) lines.Add(new JournalLineRequest("1106001", inputTax, 0m, "Input sales tax on landed cost"));
        foreach (var c in kept.Where(c => c.Payable != 0))
            lines.Add(new JournalLineRequest(c.CreditAccountCode, 0m, c.Payable,
                c.Description + (c.Supplier is null ? "" : " — " + c.Supplier) + (c.BillNumber is null ? "" : " (bill " + c.BillNumber + ")")));

        try
        {
            var entryId = await accounting.PostJournalEntryAsync(companyId, date.Date, JournalEntryType.Inventory,
                "Landed cost " + docNumber, lines, DocumentReferenceType.LandedCost, doc.Id, docNumber, userId, ct);
            doc.SetJournalEntry(entryId, userId);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            return Result.Failure<Guid>(ex.Message);
        }

        await db.SaveChangesAsync(userId, ct);
        return Result.Success(doc.Id);
    }

    /// <summary>Next standalone landed-cost number. LCV-00001 style, skipping any number taken.</summary>
    private static async Task<string> NextNumberAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var next = await db.LandedCosts.IgnoreQueryFilters()
            .CountAsync(l => l.CompanyId == companyId && l.DocumentNumber.StartsWith("LCV-"), ct) + 1;
        while (true)
        {
            var candidate = $"LCV-{next:D5}";
            if (!await db.LandedCosts.IgnoreQueryFilters().AnyAsync(l => l.CompanyId == companyId && l.DocumentNumber == candidate, ct))
                return candidate;
            next++;
        }
    }

    /// <summary>
    /// Reverses a posted landed cost — swaps its journal entry, takes the charges back off the
    /// suppliers' balances, lowers the average cost it raised and marks it deleted.
    /// </summary>
    public static async Task<Result> CancelAsync(
        IApplicationDbContext db, IAccountingService accounting, Guid companyId, LandedCost doc,
        DateTime date, string userId, string deviceId, CancellationToken ct)
    {
        // The reversal reposts the posted entry, line for line with debits and credits swapped,
        // so the voucher is never rebuilt.
        if (doc.JournalEntryId is { } entryId)
        {
            var original = await db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted)
                .ToListAsync(ct);
            try
            {
                // The reversal is dated on the cancel date, not on the original entry's date.
                await accounting.PostJournalEntryAsync(companyId, date.Date, JournalEntryType.Journal,
                    "Reversal of landed cost " + doc.DocumentNumber,
                    original.Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount, l.DebitAmount,
                        "Cancelled: " + l.Description)).ToList(),
                    DocumentReferenceType.LandedCost, doc.Id, doc.DocumentNumber, userId, ct);
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                // Returning here leaves suppliers, costs and the document untouched, since nothing
                // has been saved yet.
                return Result.Failure(ex.Message);
            }
        }

        // Every supplier a charge was owed to gives it back.
        foreach (var owed in LandedCharges.Read(doc.ChargesJson).Where(c => c.SupplierId.HasValue)
                     .GroupBy(c => c.SupplierId!.Value))
        {
            // A supplier not found in this company is skipped.
            var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == owed.Key && s.CompanyId == companyId, ct);
            supplier?.AdjustBalance(-owed.Sum(c => c.Payable), userId);
        }
        // The stored allocation with sign −1 lowers costs by the same ToStock amounts that were
        // raised. A JSON null gives an empty list.
        await AdjustCostAsync(db, companyId,
            JsonSerializer.Deserialize<List<LandedAllocation>>(doc.AllocationJson) ?? [], -1, userId,
            date, doc.Id, doc.DocumentNumber, deviceId, ct);

        doc.IsDeleted = true;
        doc.ModifiedOn = DateTime.UtcNow;
        doc.ModifiedBy = userId;
        // Supplier balances, cost changes, ledger entries and the deletion are saved together in
        // this one call.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }

    /// <summary>
    /// Works the spread out against the stock still held — nothing posted. Each good's share
    /// fills up to what is still in stock, and only that filled part takes any of the cost.
    /// </summary>
    public static async Task<(List<LandedPurchaseDto> Purchases, List<LandedAllocation> Allocation)> AllocateAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyList<Guid> purchaseIds, decimal total,
        LandedSpread spread, CancellationToken ct)
    {
        var purchases = await db.PurchaseInvoices.AsNoTracking().Include(p => p.Lines)
            .Where(p => p.CompanyId == companyId && purchaseIds.Contains(p.Id) && !p.IsDeleted)
            .ToListAsync(ct);

        var supplierIds = purchases.Select(b => b.SupplierId).Distinct().ToList();
        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Goods-received-note ids are included because stock may have come in on the note rather
        // than on the invoice.
        var refs = purchases.Select(b => b.Id)
            .Concat(purchases.Where(b => b.GoodsReceivedNoteId.HasValue).Select(b => b.GoodsReceivedNoteId!.Value))
            .ToList();
        var moves = await db.StockLedgerEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.ReferenceId != null && refs.Contains(l.ReferenceId.Value)
                        && l.Quantity > 0 && !l.IsDeleted)
            .Select(l => new { l.ProductId, l.WarehouseId }).ToListAsync(ct);
        var defaultWarehouse = (await CompanyContext.GetDefaultWarehouseAsync(db, companyId, ct))?.Id ?? Guid.Empty;

        var productIds = purchases.SelectMany(b => b.Lines).Select(l => l.ProductId).Distinct().ToList();
        // Service products are left out, so their lines take no share and add nothing to basis.
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && !p.IsService)
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToDictionaryAsync(p => p.Id, ct);

        // The lines those purchases carry, run two ways together — quantity and value are both
        // to hand — grouped by the warehouse each one came in to, because stock is still in
        // stock only in the warehouse it was taken into.
        var cut = purchases.SelectMany(b => b.Lines).Where(l => products.ContainsKey(l.ProductId))
            .GroupBy(l => (l.ProductId, WarehouseId: moves.FirstOrDefault(m => m.ProductId == l.ProductId)
                ?.WarehouseId ?? defaultWarehouse));
        var groups = cut.Select(g => (g.Key.ProductId, g.Key.WarehouseId,
                Quantity: g.Sum(l => l.Quantity), Value: g.Sum(l => l.LineTotal))).ToList();
        var basis = groups.Sum(g => spread == LandedSpread.ByQuantity ? g.Quantity : g.Value);

        // The charges are spread against what is still in stock and nothing more.
        var whs = groups.Select(g => g.WarehouseId).Distinct().ToList();
        var stock = await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && productIds.Contains(s.ProductId) && whs.Contains(s.WarehouseId)
                        && !s.IsDeleted)
            .ToListAsync(ct);

        var allocation = new List<LandedAllocation>();
        decimal spread0 = 0;
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            // The last group takes whatever rounding left over, so the shares always add up to
            // total exactly. For example, 100 over three equal groups gives 33.33, 33.33 and
            // 33.34. When basis is zero or less, every group gets 0 and nothing is spread.
            var to = basis <= 0 ? 0
                : i == groups.Count - 1 ? total - spread0
                : Math.Round(total * (spread == LandedSpread.ByQuantity ? g.Quantity : g.Value) / basis, 2);
            spread0 += to;
            // Negative stock counts as none on hand.
            var onHand = Math.Max(0, stock.FirstOrDefault(s => s.ProductId == g.ProductId && s.WarehouseId == g.WarehouseId)
                ?.Quantity ?? 0);
            // Only the share of goods still on hand goes to stock, and the remainder is the last
            // field. For example, to 50 with 10 bought and 4 on hand gives 20 to stock and 30 left
            // over. Quantity 0 or less puts nothing in stock.
            var toStock = g.Quantity <= 0 ? 0 : Math.Round(to * Math.Min(1, onHand / g.Quantity), 2);
            var p = products[g.ProductId];
            allocation.Add(new LandedAllocation(g.ProductId, p.Code, p.Name, g.WarehouseId, g.Quantity, g.Value,
                to, onHand, toStock, to - toStock));
        }
        return (purchases.ConvertAll(p => new LandedPurchaseDto(p.Id, p.DocumentNumber, p.InvoiceDate,
            suppliers.GetValueOrDefault(p.SupplierId) ?? "", p.Lines.Where(l => products.ContainsKey(l.ProductId))
                .Sum(l => l.LineTotal), null)), allocation);
    }

    /// <summary>
    /// Puts a charge onto the average cost and the cost layers of the stock it reached, and
    /// records the revaluation as a pair of entries in the stock ledger.
    /// </summary>
    public static async Task AdjustCostAsync(
        IApplicationDbContext db, Guid companyId, IEnumerable<LandedAllocation> allocation, int sign,
        string userId, DateTime date, Guid documentId, string documentNumber, string deviceId, CancellationToken ct)
    {
        foreach (var a in allocation.Where(a => a.ToStock != 0))
        {
            var stock = await db.ProductStocks.FirstOrDefaultAsync(s => s.CompanyId == companyId
                && s.ProductId == a.ProductId && s.WarehouseId == a.WarehouseId && !s.IsDeleted, ct);
            if (stock == null || stock.Quantity <= 0) continue;

            var before = stock.AverageCost;
            // Average cost moves by the stock share spread over the quantity held, and never below
            // zero. For example, 10 plus 20 over 4 held gives 15.
            var after = Math.Max(0, before + sign * a.ToStock / stock.Quantity);
            stock.SetAverageCost(after, userId);

            // Every layer still in stock moves with it, so the FIFO value the goods will sell at
            // is the cost carried here.
            var layers = await db.StockCostLayers.Where(l => l.CompanyId == companyId
                && l.ProductId == a.ProductId && l.WarehouseId == a.WarehouseId && l.Quantity > 0 && !l.IsDeleted).ToListAsync(ct);
            // Only layers above zero are fetched, so onLayers is zero only when there are no
            // layers and the loop never runs.
            var onLayers = layers.Sum(l => l.Quantity);
            foreach (var layer in layers)
                layer.AddCost(sign * a.ToStock / onLayers, userId);

            var held = stock.Quantity;
            var units = Math.Min(1, held);
            var note = sign > 0
                ? "Landed cost " + documentNumber + ": cost raised"
                : "Landed cost " + documentNumber + " cancelled: cost lowered";
            var rate = a.ToStock / units;
            // The out and in prices differ by rate, so the pair's value nets to +ToStock when
            // raising and −ToStock when cancelling. For example, before 10 and ToStock 20 gives
            // out 1 @ 10 and in 1 @ 30. With 0.5 held, rate is 40, giving out 0.5 @ 10 and in 0.5
            // @ 50.
            decimal This = sign > 0 ? before : before + rate, Valued = sign > 0 ? before + rate : before;
            db.StockLedgerEntries.Add(new StockLedgerEntry(companyId, a.ProductId, a.WarehouseId,
                StockTransactionType.AdjustmentOut, -units, This, held - units, date,
                DocumentReferenceType.LandedCost, documentId, documentNumber, note, deviceId, userId));
            db.StockLedgerEntries.Add(new StockLedgerEntry(companyId, a.ProductId, a.WarehouseId,
                StockTransactionType.AdjustmentIn, units, Valued, held, date,
                DocumentReferenceType.LandedCost, documentId, documentNumber, note, deviceId, userId));
        }
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
