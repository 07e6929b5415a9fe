using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

/// <summary>
/// Records a purchase return — goods sent back to a supplier against an
/// existing bill.
///
/// What it does:
/// <list type="number">
/// <item>picks lines off the bill and works out each one's share of the GD
/// discount, further tax and rounding (<see cref="ReturnMath"/>),</item>
/// <item>writes the supplier-return record — the bill's share of tax and
/// each line's unit cost,</item>
/// <item>takes the goods out of stock at their <b>running</b> average cost,</item>
/// <item>credits the supplier by the gross and settles any open part of the
/// bill by up to the same amount,</item>
/// <item>posts the journal: payables and stock down, input tax
/// reversed, and the price difference against stock cost posted on its own.</item>
/// </list>
/// </summary>
public sealed class CreatePurchaseReturnCommandHandler
    : IRequestHandler<CreatePurchaseReturnCommand, Result<ReturnResultDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CreatePurchaseReturnCommandHandler(
        IApplicationDbContext context, IAccountingService accounting, IInventoryService inventory,
        ICurrentUserService currentUser, IDeviceService device, IDateTimeProvider dateTime, IAuditService audit)
    {
        _context = context;
        _accounting = accounting;
        _inventory = inventory;
        _currentUser = currentUser;
        _device = device;
        _dateTime = dateTime;
        _audit = audit;
    }

    public async Task<Result<ReturnResultDto>> Handle(CreatePurchaseReturnCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "record purchase returns");
        if (denied is not null)
            return Result.Failure<ReturnResultDto>(denied);

        var company = await _context.GetActiveCompanyAsync(ct);
        if (company is null)
            return TenantScope.MissingCompany<ReturnResultDto>();

        var source = await ReturnMath.PurchaseSourceAsync(_context, company.Id, request.BillId, ct);
        if (source.IsFailure)
            return Result.Failure<ReturnResultDto>(source.Error);

        var (lines, problem) = ReturnMath.Pick(source.Value, request.Lines);
        if (lines is null)
            return Result.Failure<ReturnResultDto>(problem!);

        var bill = await _context.PurchaseInvoices.FirstAsync(i => i.Id == request.BillId, ct);
        // Only the calendar day is kept, so a return dated on the bill's day passes the check
        // below.
        var date = (request.Date ?? _dateTime.LocalNow).Date;
        if (date < bill.InvoiceDate)
            return Result.Failure<ReturnResultDto>(
                $"A return can't be dated before its bill ({bill.InvoiceDate:dd MMM yyyy}).");

        // ---- the arithmetic ---------------------------------------------
        var goods = Math.Round(lines.Sum(i => i.Qty * i.Line.UnitPrice), 2);
        // A bill with no subtotal gives a share of zero, so no discount, tax or advance is carried
        // over. For example, 2,500 of goods on a 10,000 subtotal gives a share of 0.25, and a 400
        // discount becomes 100.
        var share = bill.SubTotal > 0 ? goods / bill.SubTotal : 0m;

        var discount = Math.Round(bill.DiscountAmount * share, 2);
        var further  = Math.Round(bill.FurtherTaxAmount * share, 2);
        var advance  = Math.Round(bill.AdvanceTaxAmount * share, 2);
        // Further tax is added because the return carries the bill's further tax along with the
        // goods.
        var goodsFt  = goods - discount + further;

        // stamped off the bill at posting time — proportional, the bill's own
        // column total when the whole bill comes back
        var tax = Math.Round(bill.TaxAmount * share, 2);
        // Round-off is apportioned by product and quantity from the bill's own round-off amount.
        var roundOff = await ReturnRoundOff.PurchaseAsync(_context, bill.Id, bill.RoundOffAmount,
            lines.Select(i => (i.Line.ProductId, i.Qty)), ct);
        var gross = goodsFt + tax + advance + roundOff;

        var userName = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var number = await ReturnMath.NextNumberAsync(_context, company.Id, ReturnKind.Purchase, ct);

        var grnId = bill.GoodsReceivedNoteId;
        var grn = grnId.HasValue
            ? await _context.GoodsReceivedNotes.AsNoTracking().FirstOrDefaultAsync(g => g.Id == grnId.Value, ct)
            : null;

        // The warehouse stock comes out of: the bill's own GRN, else where that
        // purchase stock moved in. Only then does stock move; otherwise the
        // return is filed under the default warehouse and stock stays as it is.
        var stockFrom = grn?.WarehouseId
            ?? await _context.StockLedgerEntries.AsNoTracking()
                   .Where(e => e.CompanyId == company.Id && !e.IsDeleted
                               && e.ReferenceType == DocumentReferenceType.PurchaseInvoice
                               && e.ReferenceId == bill.Id)
                   .Select(e => (Guid?)e.WarehouseId)
                   .FirstOrDefaultAsync(ct);
        // Guid.Empty means no GRN, no stock entry and no default warehouse were found.
        var from = stockFrom
           ?? (await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, ct))?.Id
           ?? Guid.Empty;

        var entity = new SupplierReturn(company.Id, number, bill.SupplierId, from,
            date, _device.DeviceId, userName);

        var seq = 1;
        foreach (var (line, qty) in lines)
        {
            entity.AddLine(new SupplierReturnLine(
                entity.Id, seq++, line.ProductId, line.ProductCode, line.ProductName,
                qty, line.UnitPrice, _device.DeviceId, userName));
        }
        // goodsFt + advance, tax and round-off are stored apart. Together they add up to gross.
        entity.SetSource(bill.Id, goodsFt + advance, tax, request.Reason, userName);
        entity.SetAdvanceTax(advance);
        entity.SetRoundOff(roundOff);
        _context.SupplierReturns.Add(entity);

        // ---- the supplier's account, and the bill itself ----------------
        var supplier = await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == bill.SupplierId, ct);
        // The supplier's balance always drops by the full gross, even when the bill is already
        // paid. If no supplier is found, no balance changes, but the journal still posts.
        supplier?.AdjustBalance(-gross, userName);

        // Only the bill's open part is settled, capped at gross. Any excess stays only as the
        // balance reduction above.
        var open = bill.TotalAmount - bill.PaidAmount;
        if (open > 0)
            bill.RecordPayment(Math.Min(open, gross), userName);

        await _context.SaveChangesAsync(userName, ct);

        await _accounting.EnsureDefaultAccountsAsync(company.Id, userName, ct);

        // ---- stock ------------------------------------------------------
        // at goods' worth (discount and further tax back out), and at the
        // running cost the goods went out at.
        var stockValue = 0m;
        var costedValue = 0m;
        // Stock moves only when the warehouse came from the GRN or the bill's own stock entries.
        // The default warehouse only files the record.
        if (stockFrom.HasValue)
        {
            foreach (var (line, qty) in lines)
            {
                var product = await _context.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                // Services and unknown products never move stock and add nothing to stockValue.
                if (product is null || product.IsService) continue;

                // The average cost is read before the movement. If the product has no stock row in
                // this warehouse, the cost is zero.
                var cost = await _context.ProductStocks.AsNoTracking()
                    .Where(s => s.ProductId == line.ProductId && s.WarehouseId == from && !s.IsDeleted)
                    .Select(s => s.AverageCost)
                    .FirstOrDefaultAsync(ct);

                var moved = await _inventory.RecordMovementAsync(
                    company.Id, new StockMovementRequest(
                        line.ProductId, from, StockTransactionType.PurchaseReturn,
                        -qty, cost,
                        DocumentReferenceType.SupplierReturn, entity.Id, number,
                        $"Return {number} to supplier, bill {bill.DocumentNumber}",
                        TrackingReferenceId: bill.Id, Date: date), userName, ct);

                // Each line's share of goodsFt follows its price. For example, a 600 line in 2,000
                // of goods with goodsFt of 1,900 takes 570.
                stockValue += goods > 0 ? Math.Round(qty * line.UnitPrice * goodsFt / goods, 2) : 0m;  // apportioned as we go
                // IssueCost is the running cost the inventory service issued at. Its gap from
                // stockValue is the price difference posted below.
                costedValue += moved.IssueCost;
            }
            // Rounding per line can drift a paisa from the total — the journal
            // must still balance, so the stock figure is what cost lands on.
            stockValue = Math.Min(stockValue, goodsFt);
        }
        // The sum is rounded once, after every line's unrounded issue cost has been added.
        costedValue = Math.Round(costedValue, 2);

        // ---- the journal ------------------------------------------------
        var lns = new List<JournalLineRequest>
        {
            new("2101001", gross, 0m, supplier?.Name, null),
        };
        if (costedValue != 0)
            lns.Add(new JournalLineRequest("1104001", 0m, costedValue,
                $"Return on bill {bill.DocumentNumber}", null));
        // This entry makes the journal balance. The credits, costedValue + (stockValue −
        // costedValue) + (goodsFt − stockValue) + tax + advance + round-off, always add up to the
        // gross debited to payables.
        if (stockValue - costedValue > 0)
            // sent back above stock cost — the difference is credited; below
            // it, the difference is debited.
            lns.Add(new JournalLineRequest("5101005", 0m, stockValue - costedValue,
                $"Return on bill {bill.DocumentNumber}: price above stock cost", null));
        else if (stockValue - costedValue < 0)
            lns.Add(new JournalLineRequest("5101005", costedValue - stockValue, 0m,
                $"Return on bill {bill.DocumentNumber}: price below stock cost", null));

        // This credits whatever part of goodsFt did not go into stockValue. When no warehouse was
        // found, or a line is a service, stockValue stays at zero for it, so that goods value
        // lands here in full.
        if (goodsFt - stockValue != 0)
            lns.Add(new JournalLineRequest("5101003", 0m, goodsFt - stockValue,
                $"Return on bill {bill.DocumentNumber}", null))
            ;
        if (tax > 0)
            lns.Add(new JournalLineRequest("1106001", 0m, tax, null, null));
        if (advance > 0)
            lns.Add(new JournalLineRequest(SystemAccountCodes.AdvanceTaxPaidFor(bill.AdvanceTaxSection), 0m, advance,
                $"Advance tax on bill {bill.DocumentNumber} returned", null));
        var roundLine = ReturnRoundOff.PurchaseLine(roundOff, "Rounded off taken back");
        if (roundLine is not null) lns.Add(roundLine);

        var journalId = await _accounting.PostJournalEntryAsync(
            company.Id, date, JournalEntryType.PurchaseReturn,
            $"Purchase return {number} — {supplier?.Name} (bill {bill.DocumentNumber})",
            lns, DocumentReferenceType.SupplierReturn, entity.Id, number, userName, ct);

        entity.SetJournalEntry(journalId, userName);
        await _context.SaveChangesAsync(userName, ct);

        await _audit.LogAsync("Purchases", "SupplierReturn", entity.Id, AuditAction.Create,
            $"Purchase return {number} of {gross:N2} (goods {goodsFt:N2}, tax {tax:N2}) on bill {bill.DocumentNumber}.",
            newValues: new { ReturnNumber = number, bill.DocumentNumber, goods = goodsFt, tax, round = roundOff, gross, reason = request.Reason }, cancellationToken: ct);

        return Result.Success(new ReturnResultDto(entity.Id, number, goodsFt, tax, gross, journalId, roundOff));
    }
}
