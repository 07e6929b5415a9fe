/*
 * Records a supplier's purchase invoice and its accounting effects. It checks permission, the
 * active company, the supplier, the amounts and an optional goods received note (GRN), then builds
 * the invoice lines and splits the bill's cost of goods four ways: stock newly brought in, stock
 * already taken in on the GRN, service lines with their own expense account, and plain purchases.
 * Only the new stock is moved into a warehouse through the inventory service. The invoice is saved
 * first; then the supplier balance is raised, a journal entry is posted, and the entry is linked
 * and saved. Charges on the bill are posted last as a landed cost spread by value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Purchases;

public sealed class CreatePurchaseInvoiceCommandHandler
    : IRequestHandler<CreatePurchaseInvoiceCommand, Result<PurchaseDocumentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public CreatePurchaseInvoiceCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        IInventoryService inventory,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _accounting = accounting;
        _inventory = inventory;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
    }

    public async Task<Result<PurchaseDocumentDto>> Handle(
        CreatePurchaseInvoiceCommand request,
        CancellationToken cancellationToken)
    {
        // The permission check runs before any database read; a non-null denial message becomes
        // the failure returned.
        if (PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "record purchase invoices") is { } denied)
            return Result.Failure<PurchaseDocumentDto>(denied);

        var company = await _context.GetActiveCompanyAsync(cancellationToken);

        if (company == null)
            return Result.Failure<PurchaseDocumentDto>("No active company for this account. Please sign in again.");

        // Loaded as a tracked entity, so the AdjustBalance call further down is persisted by the
        // final SaveChangesAsync.
        var supplier = await _context.Suppliers
            .FirstOrDefaultAsync(
                s => s.Id == request.SupplierId &&
                     s.CompanyId == company.Id &&
                     !s.IsDeleted,
                cancellationToken);

        if (supplier == null)
            return Result.Failure<PurchaseDocumentDto>("Supplier not found.");

        // Zero tax, price, scheme and discount are accepted; only the quantity must be strictly
        // above zero.
        if (request.TaxAmount < 0)
            return Result.Failure<PurchaseDocumentDto>("Tax can't be negative.");

        if (request.Lines.Count == 0)
            return Result.Failure<PurchaseDocumentDto>("Add at least one item to the purchase invoice.");

        if (request.Lines.Any(l => l.Quantity <= 0))
            return Result.Failure<PurchaseDocumentDto>("Each item's quantity must be more than zero.");

        if (request.Lines.Any(l => l.UnitPrice < 0))
            return Result.Failure<PurchaseDocumentDto>("An item's price can't be negative.");

        if (request.Lines.Any(l => l.SchemeRate < 0 || l.DiscountAmount < 0))
            return Result.Failure<PurchaseDocumentDto>("A scheme or discount can't be negative.");

        // Sales-tax bill details. Those that are not given default to zero.
        var extras = request.Extras ?? new PurchaseBillExtras();

        if (extras.CashDiscount < 0 || extras.FurtherTax < 0 || extras.AdvanceTax < 0)
            return Result.Failure<PurchaseDocumentDto>("The cash discount, further tax and advance tax can't be negative.");

        // The round-off only matches the supplier's bill to the rupee; a
        // thousand either way is a typing mistake, not an amendment.
        if (Math.Abs(extras.RoundOff) > 1000)
            return Result.Failure<PurchaseDocumentDto>(
                $"The round-off can't be more than {1000:N0} either way: it only matches the supplier's bill to the rupee.");

        // A Goods Received Note: the stock it holds is already in (and
        // already costed on) hand, so the bill must cost against that stock
        // rather than put in a second lot of it.
        GoodsReceivedNote? grn = null;

        // The quantity still to be billed, and its cost, for each product on
        // that GRN — taken after the other open (not-cancelled) bills on it,
        // so billing against a GRN twice never double-credits it.
        var grnCosts = new Dictionary<Guid, (decimal Quantity, decimal UnitCost)>();

        if (request.GrnId is { } grnId)
        {
            grn = await _context.GoodsReceivedNotes.AsNoTracking()
                .FirstOrDefaultAsync(g => g.Id == grnId && g.CompanyId == company.Id && !g.IsDeleted, cancellationToken);

            if (grn == null)
                return Result.Failure<PurchaseDocumentDto>("Goods received note not found.");

            if (grn.Status == DocumentStatus.Cancelled)
                return Result.Failure<PurchaseDocumentDto>($"GRN {grn.DocumentNumber} is cancelled.");

            if (grn.SupplierId != request.SupplierId)
                return Result.Failure<PurchaseDocumentDto>($"GRN {grn.DocumentNumber} is from another supplier.");

            // Each GRN line's LineTotal is kept so a per-product unit cost can be derived from the
            // GRN itself.
            var grnPerProduct = await _context.GoodsReceivedNoteLines.AsNoTracking()
                .Where(l => l.GoodsReceivedNoteId == grnId && !l.IsDeleted)
                .Select(l => new { l.ProductId, l.Quantity, l.LineTotal })
                .ToListAsync(cancellationToken);

            // Quantities already billed on this GRN by other invoices; deleted invoices, deleted
            // lines and cancelled invoices don't count.
            var billedPerProduct = await (
                    from l in _context.PurchaseInvoiceLines.AsNoTracking()
                    join i in _context.PurchaseInvoices.AsNoTracking() on l.PurchaseInvoiceId equals i.Id
                    where i.GoodsReceivedNoteId == grnId
                          && !i.IsDeleted && !l.IsDeleted
                          && i.Status != DocumentStatus.Cancelled
                    select new { l.ProductId, l.Quantity })
                .ToListAsync(cancellationToken);

            // Example: a GRN with 10 units of a product (total 1000) and 5 more (total 600) gives
            // quantity 15 and unit cost 1600 / 15 ≈ 106.67, unrounded. If earlier bills took 12,
            // the entry is (3, 106.67). A product with nothing left gets no entry, so this bill
            // treats it as new stock.
            foreach (var product in grnPerProduct.GroupBy(l => l.ProductId))
            {
                var quantity = product.Sum(l => l.Quantity);
                var remaining = quantity - billedPerProduct.Where(b => b.ProductId == product.Key).Sum(b => b.Quantity);

                if (remaining > 0)
                    grnCosts[product.Key] = (remaining, quantity > 0 ? product.Sum(l => l.LineTotal) / quantity : 0m);
            }

            // Every product on the GRN is fully billed, so this bill has nothing to cost against
            // it.
            if (grnCosts.Count == 0)
                return Result.Failure<PurchaseDocumentDto>($"GRN {grn.DocumentNumber} is already billed in full.");
        }

        // The user id, or failing that the username, is the actor stamped on every record and
        // posting below.
        var username = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Runs before the journal entry is built further down, which posts to fixed account codes.
        await _accounting.EnsureDefaultAccountsAsync(
            company.Id,
            username,
            cancellationToken);

        // A row may bring its own document number: KeepNumber keeps the typed
        // number when that is allowed and the number is not taken yet;
        // otherwise the next number in the series is used.
        var keep = request.KeepNumber is { Length: > 0 } kept && VoucherApprovals.MayKeepNumber(request) ? kept : null;
        // Query filters are ignored, so a number held by an invoice that a filter would hide still
        // counts as taken and the typed number is dropped.
        if (keep != null && await _context.PurchaseInvoices.IgnoreQueryFilters().AnyAsync(
                i => i.CompanyId == company.Id && i.DocumentNumber == keep, cancellationToken))
            keep = null;
        // Without a kept number, the next number in the series is asked for, passing the requested
        // number along; a failure there stops the request.
        var documentNumber = keep != null
            ? Result.Success(keep)
            : await DocumentNumbers.NextPurchaseInvoiceAsync(
                _context, company, request.DocumentNumber, cancellationToken);

        if (documentNumber.IsFailure)
            return Result.Failure<PurchaseDocumentDto>(documentNumber.Error);

        var number = documentNumber.Value;

        // Only the date part is kept, so a due date on the same day as the bill passes the check
        // below.
        var invoiceDate = (request.Date ?? _dateTime.LocalNow).Date;

        if (request.DueDate is { } dueDate && dueDate.Date < invoiceDate)
            return Result.Failure<PurchaseDocumentDto>("The due date is before the bill date.");

        var invoice = new PurchaseInvoice(
            company.Id,
            number,
            request.SupplierId,
            invoiceDate,
            _deviceService.DeviceId,
            username);

        invoice.SetDetails(request.SupplierBillNumber, request.DueDate, request.Notes, username, request.SupplierFbrInvoiceNumber);
        invoice.SetCurrency(request.Currency, request.ExchangeRate, username);
        invoice.SetTag(request.Tag, username);

        if (grn != null)
            invoice.LinkGrn(grn.Id);

        // Running totals, each becoming one journal debit: raw is newly received stock at the
        // bill's cost, goods is GRN stock at the GRN's cost, priceDiff is the bill's cost minus
        // the GRN's cost for that stock, and metPurchases is service lines with no usable account
        // of their own.
        var raw = 0m;
        var goods = 0m;
        var priceDiff = 0m;
        var metPurchases = 0m;

        // Per GL account — the service lines that carry their own expense account.
        var cost = new Dictionary<string, decimal>();

        // When this company option is off, service lines never use their own purchase account.
        var extraFields = (await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken))
            .Features.ExtraItemFields;

        // Stock not covered by the GRN, with the quantity and unit cost to move into a warehouse
        // once the warehouse is known.
        var working = new List<(Guid ProductId, decimal Billed, decimal Unit, DocumentLineInput Line)>();
        var lineNo = 1;
        // Each line with its product, in this bill's order; the bill's cost of
        // goods is spread over them further down.
        var lines = new List<(Product Product, PurchaseInvoiceLine Line, DocumentLineInput Source)>();

        foreach (var line in request.Lines)
        {
            // One query per line; a single missing product rejects the whole bill.
            var product = await _context.Products.FirstOrDefaultAsync(p =>
                    p.Id == line.ProductId &&
                    p.CompanyId == company.Id &&
                    !p.IsDeleted,
                cancellationToken);

            if (product == null)
                return Result.Failure<PurchaseDocumentDto>("Product not found.");

            // Line numbers start at 1 and follow the request's order.
            var excelLine = new PurchaseInvoiceLine(
                invoice.Id,
                lineNo++,
                product.Id,
                product.Code,
                product.Name,
                line.Quantity,
                line.UnitPrice,
                _deviceService.DeviceId,
                username);

            excelLine.SetUnitOfMeasure(line.UnitOfMeasure);
            excelLine.SetDisplayQuantity(line.DisplayQuantity, line.DisplayUnit);
            excelLine.SetLineDescription(line.LineDescription);
            excelLine.SetSro(line.SroScheduleNo, line.SroItemSerialNo);
            if (line.RetailPrice is { } retailPrice) excelLine.SetRetailPrice(retailPrice);
            excelLine.SetFbrScenario(line.FbrScenarioId);
            excelLine.SetTracking(line.BatchNo, line.ExpiryDate, line.Serials);

            // A scheme may come as a per-unit rate, as an amount, or both;
            // the amount wins when it is given.
            var discount = line.DiscountAmount > 0 ? line.DiscountAmount : Math.Round(line.SchemeRate * line.Quantity, 2);

            // Example: a rate of 2.5 on 10 units with no amount gives a discount of 25.00; an
            // amount of 30 given instead gives 30. The scheme is applied if either the rate or the
            // resulting discount is positive.
            if (line.SchemeRate > 0 || discount > 0)
                excelLine.ApplyScheme(line.SchemeRate, discount);

            invoice.AddLine(excelLine);
            lines.Add((product, excelLine, line));
        }

        // Cash discount and the further / advance tax the bill was charged.
        if (extras.CashDiscount > invoice.SubTotal)
            return Result.Failure<PurchaseDocumentDto>("The cash discount is more than the bill's amount.");

        // Set only after every line is added, so the cash discount has already been checked
        // against the full subtotal.
        invoice.SetCharges(
            extras.CashDiscount, extras.CashDiscountPercent,
            extras.FurtherTax, extras.FurtherTaxPercent,
            extras.AdvanceTax, extras.AdvanceTaxPercent, extras.AdvanceTaxSection,
            username);

        // The order / dispatch documents, verbatim.
        invoice.SetDispatch(
            extras.OrderNumber, extras.DeliveryChallanNumber, extras.BuiltyNumber,
            extras.Transporter, extras.PassDate, username);

        // The bill's cost of goods spread over its lines, plus any extra
        // goods costs an import GD brings with it.
        var spread = PurchaseCosts.Spread(lines.Select(b => b.Line.LineTotal).ToList(), invoice.CostOfGoods);
        // When present, these extras need exactly one extra cost per bill line, matched to the
        // lines by position.
        var gdExtras = ImportGdWork.Extras;
        if (gdExtras != null && gdExtras.ExtraLineCost.Count != lines.Count)
            return Result.Failure<PurchaseDocumentDto>("The GD's lines don't match its bill.");

        // Added to the rounding target below, because each line's allocation already includes its
        // GD extra cost.
        var extraAccountsTotal = gdExtras == null ? 0m : gdExtras.ExtraLineCost.Sum();

        for (var i = 0; i < lines.Count; i++)
        {
            var (product, xlLine, source) = lines[i];
            // spread is indexed in the same order as lines, so spread[i] is this line's share of
            // the bill's cost of goods.
            var allocated = spread[i] + (gdExtras?.ExtraLineCost[i] ?? 0m);
            // Kept to 4 decimals; example: 1000 over 3 units gives 333.3333.
            var baseUnit = source.Quantity > 0 ? Math.Round(allocated / source.Quantity, 4) : 0m;

            if (product.IsService)
            {
                string? expense;

                // The product's own account is used only when the option is on, the product has an
                // account code, and that code is usable for purchases.
                if (extraFields && (expense = product.PurchaseAccountCode) != null
                    && await ItemAccounts.UsableAsync(
                        _context, company.Id, expense,
                        ItemAccounts.PurchaseTypes, cancellationToken))
                {
                    cost[expense] = cost.GetValueOrDefault(expense) + allocated;
                }
                else
                {
                    // No usable expense account of its own: it goes to purchases.
                    metPurchases += allocated;
                }

                // Service lines neither use the GRN nor move stock.
                continue;
            }

            decimal billed = 0;

            // Billing takes no more than the GRN has left. The entry is reduced, so a second line
            // of the same product on this bill only takes what remains. Example: 3 left and a line
            // of 5 gives 3 billed from the GRN and 2 as new stock.
            if (grnCosts.TryGetValue(product.Id, out var held))
            {
                billed = Math.Min(source.Quantity, held.Quantity);

                grnCosts[product.Id] = (held.Quantity - billed, held.UnitCost);

                // Example: 3 units at a GRN cost of 106.6667 clear 320.00; at a bill unit cost of
                // 110 they cost 330.00, so priceDiff gains 10.00. A lower bill price makes
                // priceDiff negative.
                var billedFromGrn = Math.Round(billed * held.UnitCost, 2);

                goods += billedFromGrn;
                priceDiff += Math.Round(billed * baseUnit, 2) - billedFromGrn;
            }

            var further = source.Quantity - billed;

            if (further > 0)
            {
                raw += Math.Round(further * baseUnit, 2);

                working.Add((product.Id, further, baseUnit, source));
            }
        }

        // Tax and round-off are set after the lines and charges; the invoice's TotalAmount,
        // credited below, reflects them.
        if (request.TaxAmount > 0)
            invoice.SetTax(request.TaxAmount, username);

        if (extras.RoundOff != 0)
            invoice.SetRoundOff(extras.RoundOff, username);

        // Whatever the per-line rounding leaves over goes on one of those
        // lines, so the entry balances.
        var rounding = invoice.CostOfGoods + extraAccountsTotal - (raw + goods + priceDiff + metPurchases + cost.Values.Sum());

        // The remainder goes to new stock when there is any, else to the price difference when GRN
        // stock was billed, else to purchases.
        if (raw != 0)
        {
            raw += rounding;
        }
        else if (goods != 0)
        {
            priceDiff += rounding;
        }
        else
        {
            metPurchases += rounding;
        }

        // The warehouse the received goods go to: the GRN's own, else the
        // one chosen on the bill, else the company's default.
        Guid? warehouseId = grn?.WarehouseId;

        // A warehouse is looked up only when new stock exists and the GRN supplied none; a chosen
        // warehouse must belong to the company.
        if (working.Count > 0 && !warehouseId.HasValue)
        {
            if (request.WarehouseId is { } chosen)
            {
                if (!await _context.Warehouses.AnyAsync(
                        w => w.Id == chosen && w.CompanyId == company.Id && !w.IsDeleted, cancellationToken))
                    return Result.Failure<PurchaseDocumentDto>("Warehouse not found.");

                warehouseId = chosen;
            }
            else
            {
                warehouseId = (await _context.GetDefaultWarehouseAsync(company.Id, cancellationToken))?.Id;
            }
        }

        if (working.Count > 0 && !warehouseId.HasValue)
            return Result.Failure<PurchaseDocumentDto>(
                "There is no warehouse to put the goods in: add one in Lists › Warehouses first.");

        // warehouseId has a value here: the check above returns when there is new stock but no
        // warehouse. Each movement is made at the line's unit cost, dated on the bill date.
        foreach (var (productId, billed, unitCost, source) in working)
        {
            await _inventory.RecordMovementAsync(
                company.Id,
                new StockMovementRequest(
                    productId,
                    warehouseId!.Value,
                    StockTransactionType.Purchase,
                    billed,
                    unitCost,
                    DocumentReferenceType.PurchaseInvoice,
                    invoice.Id,
                    number,
                    $"Bill {number}",
                    source.BatchNo,
                    source.ExpiryDate,
                    source.SerialList, Date: invoiceDate),
                username,
                cancellationToken);
        }

        _context.PurchaseInvoices.Add(invoice);

        // This first save comes before the supplier balance, the journal entry and the link to
        // that entry; the second save below persists those.
        await _context.SaveChangesAsync(username, cancellationToken);

        // The supplier's balance rises by the bill's full total, including tax and round-off.
        supplier.AdjustBalance(invoice.TotalAmount, username);

        var inventoryAccount = "2101005"; // GRN Payable

        var grnEntry = grn?.JournalEntryId;

        // If the GRN's own journal entry has a live line on 2101001, GRN stock is cleared on
        // 2101001 instead of the default 2101005.
        if (grnEntry.HasValue && await _context.JournalEntryLines.AnyAsync(
                l => l.JournalEntryId == grnEntry.Value && l.AccountCode == "2101001" && !l.IsDeleted, cancellationToken))
            inventoryAccount = "2101001"; // Accounts Payable, when the GRN itself balanced so

        // Each line below is a debit, except a negative price difference or round-off, which
        // becomes a credit. The single credit at the end balances them.
        var lines2 = new List<JournalLineRequest>();

        if (raw != 0)
            lines2.Add(new JournalLineRequest("1104001", raw, 0));

        // Stock billed on the GRN's own cost is cleared at that cost.
        if (goods != 0)
            lines2.Add(new JournalLineRequest(inventoryAccount, goods, 0, $"Goods received on GRN {grn!.DocumentNumber}"));

        // The sign of priceDiff picks the side: above zero is a debit, below zero a credit of its
        // absolute value.
        if (priceDiff > 0)
            lines2.Add(new JournalLineRequest("5101005", priceDiff, 0, $"Price difference from GRN {grn!.DocumentNumber}"));
        else if (priceDiff < 0)
            lines2.Add(new JournalLineRequest("5101005", 0, -priceDiff, $"Price difference from GRN {grn!.DocumentNumber}"));

        if (metPurchases != 0)
            lines2.Add(new JournalLineRequest("5101002", metPurchases, 0));

        // Service expense accounts that ended at zero are left out of the entry.
        foreach (var pair in cost.Where(a => a.Value != 0))
            lines2.Add(new JournalLineRequest(pair.Key, pair.Value, 0));

        if (invoice.TaxAmount > 0)
            lines2.Add(new JournalLineRequest("1106001", invoice.TaxAmount, 0));

        // Advance tax paid, by its section.
        if (invoice.AdvanceTaxAmount > 0)
            lines2.Add(new JournalLineRequest(
                SystemAccountCodes.AdvanceTaxPaidFor(invoice.AdvanceTaxSection), invoice.AdvanceTaxAmount, 0,
                $"Advance tax u/s {invoice.AdvanceTaxSection} collected by {supplier.Name}"));

        // The GD's own extra goods costs ride their own lines, so the entry
        // balances.
        if (gdExtras != null)
            lines2.AddRange(gdExtras.ExtraJournalLines);

        // The bill's few-rupee amendment — its own line, so the entry balances.
        if (invoice.RoundOffAmount > 0)
            lines2.Add(new JournalLineRequest("6101098", invoice.RoundOffAmount, 0, "Rounded off"));
        else if (invoice.RoundOffAmount < 0)
            lines2.Add(new JournalLineRequest("6101098", 0, -invoice.RoundOffAmount, "Rounded off"));

        // The one credit, for the bill's TotalAmount, matches the sum of the debits above.
        lines2.Add(new JournalLineRequest("2101001", 0, invoice.TotalAmount));

        var entryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            invoiceDate,
            JournalEntryType.Purchase,
            $"Purchase invoice {number}",
            lines2,
            DocumentReferenceType.PurchaseInvoice,
            invoice.Id,
            number,
            username,
            cancellationToken);

        // The posted entry's id is stored on the invoice and saved by the SaveChangesAsync that
        // follows.
        invoice.SetJournalEntry(entryId, username);

        await _context.SaveChangesAsync(username, cancellationToken);

        // The charges on the bill are spread over its stock by value; a
        // charge with neither a supplier nor a credit account is owed to
        // this bill's supplier.
        var landed = extras.ChargesOrNone
            .Where(c => c.Amount != 0 || c.SalesTax != 0)
            .Select(c => c.SupplierId.HasValue || !string.IsNullOrWhiteSpace(c.CreditAccountCode)
                ? c
                : c with
                {
                    SupplierId = supplier.Id
                })
            .ToList();

        if (landed.Count > 0)
        {
            // Spread by value over this one invoice only, under a number derived from the bill
            // number; a failure is returned with a prefix naming the bill's charges.
            var spreadOut = await LandedCostWork.PostAsync(
                _context, _accounting, company.Id,
                username, _deviceService.DeviceId, invoiceDate, [invoice.Id], landed,
                LandedSpread.ByValue, $"Charges on bill {number}",
                LandedCostWork.BillChargesNumber(number),
                cancellationToken);

            if (spreadOut.IsFailure)
                return Result.Failure<PurchaseDocumentDto>($"Charges on the bill: {spreadOut.Error}");
        }

        // The returned summary carries the invoice's total and status as they stand after the
        // postings above.
        return Result.Success(new PurchaseDocumentDto(
            invoice.Id,
            number,
            "Purchase Invoice",
            supplier.Name,
            invoice.TotalAmount,
            invoiceDate,
            invoice.Status));
    }
}
