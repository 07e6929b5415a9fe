/*
 * Records a debit note against a supplier, optionally tied to one of their posted purchase
 * invoices, and returns its summary or a failure message. Handle checks permission, the company,
 * the supplier and the figures, then loads the bill and caps itemised quantities at what is still
 * open on it. It then builds the note and its lines, lowers the supplier balance, settles part of
 * the bill and, when asked, issues the goods out of stock. All of this is posted as one journal
 * entry and saved by a single SaveChangesAsync at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Debits a supplier's account, optionally against a purchase invoice.
/// Lowers what is owed to them and books the adjustment. When asked to
/// reduce stock, it issues the items back out of the warehouse they came
/// into and books the inventory change too.
/// </summary>
public sealed class CreateSupplierDebitNoteCommandHandler : IRequestHandler<CreateSupplierDebitNoteCommand, Result<SupplierDebitNoteDto>>
{
    private readonly IApplicationDbContext context;
    private readonly IAccountingService accounting;
    private readonly IInventoryService inventory;
    private readonly ICurrentUserService currentUser;
    private readonly IDeviceService deviceService;
    private readonly IDateTimeProvider dateTime;

    public CreateSupplierDebitNoteCommandHandler(IApplicationDbContext context, IAccountingService accounting, IInventoryService inventory, ICurrentUserService currentUser, IDeviceService deviceService, IDateTimeProvider dateTime)
    {
        this.context = context;
        this.accounting = accounting;
        this.inventory = inventory;
        this.currentUser = currentUser;
        this.deviceService = deviceService;
        this.dateTime = dateTime;
    }

    /// <summary>
    /// Every early return comes before the supplier balance is adjusted or the note is added to the
    /// context, so a failed request leaves those untouched; the journal entry is posted before the
    /// final save, which commits the tracked changes.
    /// </summary>
    public async Task<Result<SupplierDebitNoteDto>> Handle(CreateSupplierDebitNoteCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(currentUser, "CanCreatePurchase", "issue debit notes");
        if (denied is not null)
        {
            return Result.Failure<SupplierDebitNoteDto>(denied);
        }

        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);

        if (company is null)
        {
            return Result.Failure<SupplierDebitNoteDto>("No active company for this account. Please sign in again.");
        }

        if (request.SalesTaxAmount < 0)
        {
            return Result.Failure<SupplierDebitNoteDto>("Sales tax can't be negative.");
        }

        var supplier = await context.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.CompanyId == company.Id && !s.IsDeleted, cancellationToken);

        if (supplier is null)
        {
            return Result.Failure<SupplierDebitNoteDto>("Supplier not found.");
        }

        // The user id is preferred as the audit name, falling back to the username when there is
        // none.
        var createdBy = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Any time of day is dropped, so a note dated 15:30 is stored at midnight of that day.
        var date = (request.Date ?? dateTime.LocalNow).Date;

        // Lines override the flat amount, just like a bill's.
        var hasLines = request.Lines is { Count: > 0 };
        var lines = request.Lines ?? Array.Empty<DocumentLineInput>();
        // With lines the net is the rounded sum of quantity times unit price, for example 3 ×
        // 12.345 + 1 × 5 = 42.035, which rounds to 42.04; otherwise it is the request's flat
        // Amount.
        var netAmount = Math.Round(hasLines ? lines.Sum(l => l.Quantity * l.UnitPrice) : request.Amount, 2);

        if (netAmount <= 0)
        {
            return Result.Failure<SupplierDebitNoteDto>("Amount must be greater than zero.");
        }

        // Tax rides on top of the value debited.
        var salesTax = Math.Round(request.SalesTaxAmount, 2);

        // Tax booked on the source bill comes back off with the debit.
        var withheldTax = 0m;
        // This first gross figure holds unless the bill's discount and taxes are spread over an
        // itemised debit further down.
        var amount = netAmount + salesTax;

        PurchaseInvoice? bill = null;

        if (request.PurchaseInvoiceId is Guid billId)
        {
            // The bill is read untracked, only for checks and figures; the copy that gets a
            // payment recorded is loaded again later with tracking.
            bill = await context.PurchaseInvoices.AsNoTracking().Include(b => b.Lines)
                .FirstOrDefaultAsync(b => b.Id == billId && b.CompanyId == company.Id && !b.IsDeleted, cancellationToken);

            if (bill is null)
            {
                return Result.Failure<SupplierDebitNoteDto>("The purchase invoice it is against wasn't found.");
            }

            if (bill.SupplierId != supplier.Id)
            {
                return Result.Failure<SupplierDebitNoteDto>($"Purchase invoice {bill.DocumentNumber} is from another supplier.");
            }

            if (bill.Status != DocumentStatus.Posted)
            {
                return Result.Failure<SupplierDebitNoteDto>($"Purchase invoice {bill.DocumentNumber} is cancelled.");
            }

            var billLines = bill.Lines.Where(l => !l.IsDeleted).ToList();

            // Lines from every earlier, undeleted debit note on this bill count as already taken
            // back, whatever that note's status.
            var debited = await context.SupplierDebitNotes.AsNoTracking()
                .Where(n => n.PurchaseInvoiceId == bill.Id && !n.IsDeleted)
                .SelectMany(n => n.Lines.Where(l => !l.IsDeleted).Select(l => new { l.ProductId, l.Quantity }))
                .ToListAsync(cancellationToken);

            // Supplier returns against the same bill count too, unless they are cancelled or
            // deleted.
            var returned = await context.SupplierReturns.AsNoTracking()
                .Join(context.SupplierReturnLines.AsNoTracking(), r => r.Id, l => l.SupplierReturnId, (r, l) => new { r, l })
                .Where(x => x.r.PurchaseInvoiceId == bill.Id && !x.r.IsDeleted && !x.l.IsDeleted && x.r.Status != DocumentStatus.Cancelled)
                .Select(x => new { x.l.ProductId, x.l.Quantity })
                .ToListAsync(cancellationToken);

            var returnedLines = debited.Concat(returned).ToList();

            // Stock can only be taken back for the quantity actually
            // received — so each line is checked against what's left, not
            // merely against what was billed.
            foreach (var group in lines.Where(l => l.Quantity > 0).GroupBy(l => l.ProductId))
            {
                // Duplicate request lines for one product are summed by the grouping, and lines
                // with zero or negative quantity are left out of both the check and the note.
                var ofTheBill = billLines.Where(l => l.ProductId == group.Key).Sum(l => l.Quantity);
                var name = billLines.FirstOrDefault(l => l.ProductId == group.Key)?.ProductName;

                if (ofTheBill == 0)
                {
                    return Result.Failure<SupplierDebitNoteDto>($"An item isn't on purchase invoice {bill.DocumentNumber}.");
                }

                var alreadyReturned = returnedLines.Where(e => e.ProductId == group.Key).Sum(e => e.Quantity);
                var left = ofTheBill - alreadyReturned;

                // Worked case: bill 10, earlier debits 3, returns 2, so 5 is left; request lines
                // of 4 and 2 total 6, which is over 5.00001 and fails. The small allowance absorbs
                // decimal noise, and the message never shows a negative amount left.
                if (group.Sum(l => l.Quantity) > left + 0.00001m)
                {
                    return Result.Failure<SupplierDebitNoteDto>($"Only {Math.Max(0, left):0.####} of {name} is left to debit on {bill.DocumentNumber}.");
                }
            }

            // Not more than the bill's own value…
            if (!hasLines && netAmount > bill.CostOfGoods)
            {
                return Result.Failure<SupplierDebitNoteDto>($"The debit is more than purchase invoice {bill.DocumentNumber}'s value.");
            }

            // The bill's discount, further tax and advance tax are spread over
            // its goods, so an itemised debit takes back its share of each.
            if (hasLines && bill.SubTotal > 0 && (bill.DiscountAmount > 0 || bill.FurtherTaxAmount > 0 || bill.AdvanceTaxAmount > 0))
            {
                // Example: SubTotal 1000 and net 250 give ratio 0.25; discount 40 takes off 10,
                // further tax 20 adds 5, so net becomes 245; advance tax 8 makes withheld 2, and
                // amount is 245 + sales tax + 2. The ratio is capped at 1 so no more than the
                // bill's totals comes back.
                var ratio = Math.Min(1m, netAmount / bill.SubTotal);
                netAmount = netAmount - Math.Round(bill.DiscountAmount * ratio, 2) + Math.Round(bill.FurtherTaxAmount * ratio, 2);
                withheldTax = Math.Round(bill.AdvanceTaxAmount * ratio, 2);
                amount = netAmount + salesTax + withheldTax;
            }
        }

        // A share of the bill's round-off is worked out only for an itemised debit against a bill;
        // otherwise it is zero and no round-off journal line is added.
        var roundOff = bill is not null && hasLines
            ? await Lornelor.Application.Features.Returns.ReturnRoundOff.PurchaseAsync(
                context,
                bill.Id,
                bill.RoundOffAmount,
                lines.Where(l => l.Quantity > 0).Select(l => (l.ProductId, l.Quantity)),
                cancellationToken)
            : 0m;

        // A given KeepNumber is used trimmed; otherwise the company's next debit-note number is
        // taken.
        string number = string.IsNullOrWhiteSpace(request.KeepNumber)
            ? await Lornelor.Application.Features.Company.DocumentNumbers.NextDebitNoteAsync(context, company.Id, cancellationToken)
            : request.KeepNumber.Trim();

        var debitNote = new SupplierDebitNote(company.Id, number, supplier.Id, amount, date, request.Reason, deviceService.DeviceId, createdBy, netAmount, salesTax);
        debitNote.SetSource(bill?.Id, request.Memo, createdBy);
        debitNote.SetRoundOff(roundOff);
        // The balance change, bill settlement, journal and result below all use the note's own
        // Amount from this point, rather than the local sum.
        amount = debitNote.Amount;

        var lineNumber = 1;
        var docLines = new List<(Product Product, decimal Quantity, decimal UnitPrice)>();

        // Products are looked up one at a time and must belong to the active company; a missing
        // one fails the whole request before any balance or bill is changed.
        foreach (var line in lines.Where(l => l.Quantity > 0))
        {
            var product = await context.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted, cancellationToken);

            if (product is null)
            {
                return Result.Failure<SupplierDebitNoteDto>("Product not found.");
            }

            // Line numbers run 1, 2, 3 in request order, counting only lines with a positive
            // quantity.
            debitNote.AddLine(new SupplierDebitNoteLine(debitNote.Id, lineNumber++, product.Id, product.Code, product.Name, line.Quantity, line.UnitPrice, deviceService.DeviceId, createdBy));
            docLines.Add((product, line.Quantity, line.UnitPrice));
        }

        await accounting.EnsureDefaultAccountsAsync(company.Id, createdBy, cancellationToken);

        // Lower what's owed to the supplier.
        supplier.AdjustBalance(-amount, createdBy);

        context.SupplierDebitNotes.Add(debitNote);

        // A debit settles part of the source bill — but never past its total.
        if (bill is not null)
        {
            // This tracked copy is the one whose payment is recorded; the settlement is the
            // smaller of what is unpaid and the debit, so 300 unpaid against a 500 debit records
            // 300, and nothing is recorded once the bill is fully paid.
            var settled = await context.PurchaseInvoices.FirstAsync(b => b.Id == bill.Id, cancellationToken);
            var canRecover = settled.TotalAmount - settled.PaidAmount;

            if (canRecover > 0)
            {
                settled.RecordPayment(Math.Min(canRecover, amount), createdBy);
            }
        }

        var narration = $"Debit note {number} to {supplier.Name}{(bill is null ? string.Empty : $" against {bill.DocumentNumber}")}"
                        + $"{(string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : $" — {request.Reason.Trim()}")}";

        // Reduce what the supplier is owed against the purchases, the input
        // tax and any advance tax being put back — and, once stock has been
        // handled, the inventory too.
        var debitLines = new List<JournalLineRequest>
        {
            new("2101001", amount, 0, supplier.Name),
            new("5101003", 0, netAmount),
        };

        if (salesTax > 0)
        {
            debitLines.Add(new("1106001", 0, salesTax));
        }

        if (withheldTax > 0)
        {
            // The advance-tax account is picked by the bill's own section; bill cannot be null
            // here, because withheldTax is only set when a bill was found.
            debitLines.Add(new(SystemAccountCodes.AdvanceTaxPaidFor(bill!.AdvanceTaxSection), 0, withheldTax, $"Advance tax on bill {bill.DocumentNumber} returned"));
        }

        // Take back this debit's share of the bill's round-off.
        var roundOffLine = Lornelor.Application.Features.Returns.ReturnRoundOff.PurchaseLine(roundOff, "Rounded off taken back");

        if (roundOffLine is not null)
        {
            debitLines.Add(roundOffLine);
        }

        // Stock is moved only when requested and when at least one line has a positive quantity; a
        // flat debit never touches inventory.
        if (request.ReduceStock && docLines.Count > 0)
        {
            Guid? found = null;

            if (bill is not null)
            {
                if (bill.GoodsReceivedNoteId is Guid grnId)
                {
                    found = await context.GoodsReceivedNotes.AsNoTracking().Where(g => g.Id == grnId).Select(g => (Guid?)g.WarehouseId).FirstOrDefaultAsync(cancellationToken);
                }

                if (found is null)
                {
                    // No receiving note — the warehouse the bill's own stock
                    // went into.
                    found = await context.StockLedgerEntries.AsNoTracking()
                        .Where(e => e.CompanyId == company.Id && e.ReferenceType == DocumentReferenceType.PurchaseInvoice && e.ReferenceId == bill.Id && !e.IsDeleted)
                        .Select(e => (Guid?)e.WarehouseId)
                        .FirstOrDefaultAsync(cancellationToken);
                }
            }

            // The warehouse is chosen in order: the GRN's, then the first stock entry the bill
            // itself made, then the company default. If none is found, stock is skipped and only
            // the financial lines are posted.
            var warehouseId = found ?? (await CompanyContext.GetDefaultWarehouseAsync(context, company.Id, cancellationToken))?.Id ?? Guid.Empty;

            if (warehouseId != Guid.Empty)
            {
                decimal cost = 0;

                foreach (var (product, quantity, _) in docLines)
                {
                    // Service products carry no stock, so they add neither a movement nor cost.
                    if (product.IsService)
                    {
                        continue;
                    }

                    var kept = await context.ProductStocks.AsNoTracking()
                        .Where(s => s.CompanyId == company.Id && s.ProductId == product.Id && s.WarehouseId == warehouseId && !s.IsDeleted)
                        .Select(s => (decimal?)s.AverageCost)
                        .FirstOrDefaultAsync(cancellationToken);

                    // The rate is the product's average cost in that warehouse when a stock row
                    // exists there, otherwise its list cost price.
                    var rate = kept ?? product.CostPrice;

                    // The goods leave from what the bill (or its GRN) brought in, so its batches and
                    // serial numbers go back with them.
                    var movement = await inventory.RecordMovementAsync(
                        company.Id,
                        new StockMovementRequest(product.Id, warehouseId, StockTransactionType.PurchaseReturn, -quantity, rate,
                            DocumentReferenceType.SupplierDebitNote, debitNote.Id, number, $"Debit note {number}", TrackingReferenceId: bill?.GoodsReceivedNoteId ?? bill?.Id, Date: date),
                        createdBy,
                        cancellationToken);

                    // The cost booked is the sum of each movement's rounded issue cost, as
                    // reported by the inventory service, not the rate passed in.
                    cost += Math.Round(movement.IssueCost, 2);
                }

                // The two stock lines are equal and opposite, so they are added only when some
                // cost was actually issued.
                if (cost > 0)
                {
                    debitLines.Add(new("1104001", 0, cost));
                    debitLines.Add(new("5101005", cost, 0));
                }
            }
        }

        var entry = await accounting.PostJournalEntryAsync(
            company.Id,
            date,
            JournalEntryType.DebitNote,
            narration,
            debitLines,
            referenceType: DocumentReferenceType.SupplierDebitNote,
            referenceId: debitNote.Id,
            referenceNumber: number,
            userId: createdBy,
            cancellationToken: cancellationToken);

        // The note is linked to its entry before saving, so both are committed together.
        debitNote.SetJournalEntry(entry, createdBy);

        await context.SaveChangesAsync(createdBy, cancellationToken);

        // The result reports the adjusted net and the note's amount, plus the bill's number, which
        // is null when there is no bill.
        return Result.Success(new SupplierDebitNoteDto(debitNote.Id, number, supplier.Name, netAmount, salesTax,
            amount, date, debitNote.Reason, debitNote.Memo, bill?.DocumentNumber, false, roundOff));
    }
}
