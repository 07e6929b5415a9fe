using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Returns;

/// <summary>
/// A sales return — books and prices exactly like the original, back to front: stock returns to
/// its warehouse (at the cost it was charged at) or is written off, the reversing journal posts,
/// and the amount credits the customer account (or goes back out of the collection account, for
/// a cash sale). Lines must come from one invoice and the quantities can't exceed what's still
/// returnable.
/// </summary>
public record CreateSalesReturnCommand(
    Guid InvoiceId,
    IReadOnlyList<ReturnLineInput> Lines,
    DateTime? Date = null,
    string? Reason = null,
    /// <summary>The goods are damaged or unsaleable — with no <see cref="ToWarehouseId"/> they are
    /// written off instead of going back into stock.</summary>
    bool DamagedGoods = false,
    /// <summary>Put the goods into this warehouse instead of the invoice's warehouse.</summary>
    Guid? ToWarehouseId = null) : IRequest<Result<ReturnResultDto>>, INeedsApproval, IAffectsDashboardStats, IPostsToBooks
{
    ApprovalTicket INeedsApproval.Approval => new(
        "credit-note", ApprovalAction.Return,
        0, Reason ?? "Goods returned", Date)
    {
        Lookup = async (db, ct) =>
        {
            var lines = await db.SalesInvoiceLines.Where(l => l.SalesInvoiceId == InvoiceId).ToListAsync(ct);
            // Amount checked against the approval threshold: quantity times the invoice's unit
            // price for that product, before discount and taxes. A product not on the invoice
            // counts as zero, and where a product has several lines only the first line's price is
            // used.
            return new ApprovalFacts(Lines.Sum(r =>
                r.Quantity * (lines.FirstOrDefault(l => l.ProductId == r.ProductId)?.UnitPrice ?? 0)));
        }
    };

    public DateTime? PostingDate => Date;
}

public sealed class CreateSalesReturnCommandHandler : IRequestHandler<CreateSalesReturnCommand, Result<ReturnResultDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CreateSalesReturnCommandHandler(IApplicationDbContext context, IAccountingService accounting, IInventoryService inventory,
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

    public async Task<Result<ReturnResultDto>> Handle(CreateSalesReturnCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, nameof(ICurrentUserService.CanCreateInvoice), "record sales returns");
        if (denied != null) return Result.Failure<ReturnResultDto>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return TenantScope.MissingCompany<ReturnResultDto>();

        var source = await ReturnMath.SalesSourceAsync(_context, company.Id, request.InvoiceId, ct);
        if (source.IsFailure) return Result.Failure<ReturnResultDto>(source.Error!);

        var (items, pickError) = ReturnMath.Pick(source.Value!, request.Lines);
        if (items is null) return Result.Failure<ReturnResultDto>(pickError!);

        // FirstAsync throws when no row matches. It runs only after SalesSourceAsync has succeeded
        // for the same id.
        var invoice = await _context.SalesInvoices.FirstAsync(i => i.Id == request.InvoiceId, ct);
        // Time of day is dropped before the comparison with the invoice date.
        var date = (request.Date ?? _dateTime.LocalNow).Date;
        if (date < invoice.InvoiceDate)
            return Result.Failure<ReturnResultDto>(
                $"A return can't be dated before its invoice ({invoice.InvoiceDate:dd MMM yyyy}).");

        // Goods at this invoice's own prices, less its discount, and its taxes split pro rata to
        // the goods.
        decimal goodsGross = Math.Round(items.Sum(i => i.Qty * i.Line.UnitPrice), 2);
        // Share of the invoice's pre-discount subtotal being returned. It is zero when the
        // subtotal is zero, so then no discount or tax is taken back. E.g. 250 of a 1,000 subtotal
        // gives 0.25: a 40 discount takes 10 off and 170 sales tax returns 42.50.
        decimal factor = invoice.SubTotal > 0 ? goodsGross / invoice.SubTotal : 0m;
        decimal goods = Math.Round(goodsGross - invoice.DiscountAmount * factor, 2);
        decimal salesTax = Math.Round(invoice.TaxAmount * factor, 2);
        decimal furtherTax = Math.Round(invoice.FurtherTaxAmount * factor, 2);
        decimal fed = Math.Round(invoice.FedPayableAmount * factor, 2);
        decimal advanceTax = Math.Round(invoice.AdvanceTaxAmount * factor, 2);
        decimal taxes = salesTax + furtherTax + fed + advanceTax;
        // Round-off baked into the original invoice is handed back too.
        decimal roundOff = await ReturnRoundOff.SalesAsync(_context, invoice.Id,
            invoice.RoundOffAmount,
            items.Select(i => (i.Line.ProductId, i.Qty)), ct);
        // Each part is rounded on its own before summing, so total can differ by a cent from
        // rounding the unrounded sum.
        decimal total = goods + taxes + roundOff;

        string? userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        string number = await ReturnMath.NextNumberAsync(_context, company.Id, ReturnKind.Sales, ct);

        // Falls back to the company's default warehouse, then to Guid.Empty. With Guid.Empty the
        // costing loop below is skipped, so no stock moves and no cost lines post.
        Guid warehouseId = invoice.WarehouseId ?? (await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, ct))?.Id ?? Guid.Empty;
        if (request.ToWarehouseId is { } toWarehouse)
        {
            bool known = await _context.Warehouses.AnyAsync(w => w.Id == toWarehouse && w.CompanyId == company.Id && !w.IsDeleted, ct);
            if (!known) return Result.Failure<ReturnResultDto>("Warehouse not found.");
            warehouseId = toWarehouse;
        }
        // Damaged goods with no warehouse named land in the damaged-goods warehouse of the
        // distribution settings, when one is set and damaged returns are on.
        var options = request.DamagedGoods && request.ToWarehouseId == null
            ? await Company.CompanyOptions.LoadAsync(_context, company.Id, ct) : null;
        Guid? damagedTo = options?.Features is { Distribution: true, DistDamagedReturns: true } ? options.Distribution.DamagedWarehouseId : null;
        if (damagedTo is { } damaged) warehouseId = damaged;
        // Write-off only when no warehouse is named or set for damaged goods and the user flags it
        // damaged; a named warehouse supersedes the flag (it goes onto that warehouse's shelf either way).
        bool writeOff = request.DamagedGoods && request.ToWarehouseId == null && damagedTo == null;

        // A sale with no customer stores Guid.Empty as the customer.
        var ret = new CustomerReturn(company.Id, number, invoice.CustomerId ?? Guid.Empty, warehouseId,
            date, _device.DeviceId, userId);
        int n = 1;
        foreach (var (line, qty) in items)
            ret.AddLine(new CustomerReturnLine(ret.Id, n++, line.ProductId, line.ProductCode, line.ProductName,
                qty, line.UnitPrice, _device.DeviceId, userId));
        ret.SetSource(invoice.Id, goods, taxes, request.Reason, userId);
        ret.SetRoundOff(roundOff);
        _context.CustomerReturns.Add(ret);

        // A credit sale takes the return off the customer's balance and off what's still open on the
        // invoice; a cash sale pays it back out of the account it was collected into. A till sale
        // put on account is a credit sale.
        bool cashSale = invoice.IsCollectedOnIssue || invoice.CustomerId is null;
        string creditCode = cashSale
            ? SalesInvoicePaymentHelper.CollectionAccountCode(invoice.PaymentMode.GetValueOrDefault())
            : "1103001";
        if (!cashSale)
        {
            var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == invoice.CustomerId, ct);
            // The full total, taxes and round-off included, comes off the balance. If the customer
            // row isn't found, no balance changes.
            customer?.AdjustBalance(-total, userId);
            decimal outstanding = invoice.TotalAmount - invoice.PaidAmount;
            // The return settles what is still unpaid on the invoice, capped at that amount:
            // returning 500 against 300 outstanding records 300. A fully paid invoice is left as
            // it is.
            if (outstanding > 0) invoice.RecordPayment(Math.Min(outstanding, total), userId);
        }

        await _context.SaveChangesAsync(userId, ct);
        // Runs before posting, because the journal lines below refer to accounts by fixed codes.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);

        // Each line is costed at its stock's average cost (or the product's cost price) as settled
        // against this invoice; good lines go back into stock, written-off lines only add to the cost.
        decimal cost = 0m;
        if (warehouseId != Guid.Empty)
            foreach (var (line, qty) in items)
            {
                if (writeOff)
                {
                    // No stock movement; the cost still comes back out of COGS, against shrinkage.
                    var stock = await _context.ProductStocks.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.CompanyId == company.Id && s.ProductId == line.ProductId
                                                  && s.WarehouseId == warehouseId && !s.IsDeleted, ct);
                    decimal unitCost = stock?.AverageCost ??
                        (await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct))?.CostPrice ?? 0;
                    // ReturnCost can replace the warehouse average or product cost price with the
                    // cost settled against this invoice. If none of these is found, the unit cost
                    // is zero.
                    unitCost = await ReturnCost.UnitCostAsync(_context, company.Id, invoice.Id, line.ProductId, unitCost, ct);
                    cost += Math.Round(qty * unitCost, 2);
                    continue;
                }
                var existing = await _context.ProductStocks.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.CompanyId == company.Id && s.ProductId == line.ProductId
                                              && s.WarehouseId == warehouseId && !s.IsDeleted, ct);
                decimal returnCost = existing?.AverageCost ??
                    (await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct))?.CostPrice ?? 0;
                // Same cost rule as the write-off branch; this cost also values the stock coming
                // back in.
                returnCost = await ReturnCost.UnitCostAsync(_context, company.Id, invoice.Id, line.ProductId, returnCost, ct);
                await _inventory.RecordMovementAsync(company.Id, new StockMovementRequest(
                    line.ProductId, warehouseId, StockTransactionType.Return, qty, returnCost,
                    DocumentReferenceType.CustomerReturn, ret.Id, number,
                    $"Return {number} from {invoice.InvoiceNumber}",
                    TrackingReferenceId: invoice.Id, Date: date), userId, ct);
                cost += Math.Round(qty * returnCost, 2);
            }

        // Reverses the sale: revenue, each tax component, the customer's credit, optional write-off.
        var entries = new List<JournalLineRequest> { new("4101099", goods, 0, $"Return from {invoice.InvoiceNumber}") };
        if (salesTax > 0) entries.Add(new("2102001", salesTax, 0));
        if (furtherTax > 0) entries.Add(new("2102002", furtherTax, 0));
        if (fed > 0) entries.Add(new("2102003", fed, 0));
        if (advanceTax > 0) entries.Add(new("2102004", advanceTax, 0));
        var roundOffLine = ReturnRoundOff.SalesLine(roundOff, "Rounded off taken back");
        if (roundOffLine is not null) entries.Add(roundOffLine);
        // This single credit equals total, so it balances the revenue, tax and round-off lines
        // above.
        entries.Add(new(creditCode, 0, total, invoice.CustomerName));
        // Skipped when cost is zero. Otherwise it debits stock (or the write-off account) and
        // credits the cost account by the same amount.
        if (cost > 0)
        {
            entries.Add(new(writeOff ? "5101006" : "1104001", cost, 0,
                writeOff ? "Damaged / expired goods" : null));
            entries.Add(new("5101005", 0, cost));
        }

        var journalId = await _accounting.PostJournalEntryAsync(company.Id, date, JournalEntryType.SalesReturn,
            $"Sales return {number} — {invoice.CustomerName} (invoice {invoice.InvoiceNumber})", entries,
            DocumentReferenceType.CustomerReturn, ret.Id, number, userId: userId, cancellationToken: ct);
        ret.SetJournalEntry(journalId, userId);

        // The second save stores the journal link on the return.
        await _context.SaveChangesAsync(userId, ct);
        await _audit.LogAsync("Sales", "CustomerReturn", ret.Id, AuditAction.Create,
            $"Sales return {number} of {total:N2} (goods {goods:N2}, tax {taxes:N2}) from invoice {invoice.InvoiceNumber}.",
            null, new { number, invoice.InvoiceNumber, goods, taxes, roundOff, total, cost, request.Reason }, ct);

        return Result.Success(new ReturnResultDto(ret.Id, number, goods, taxes, total, journalId, roundOff));
    }
}
