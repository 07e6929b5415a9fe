using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Returns;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records what a customer sent back against a sale — the sales side of a supplier debit note. It cuts the
/// customer a note for the value of the items and, where asked, takes the items back to stock. Where it is
/// to be posted to FBR, the return goes as a debit note against the sale's FBR invoice, only for a buyer
/// registered for sales tax, and it is sent to FBR first and only saved here once FBR has it — FBR must
/// never hold an invoice the books don't.
/// </summary>
public sealed class CreateCustomerCreditNoteCommandHandler : IRequestHandler<CreateCustomerCreditNoteCommand, Result<CreateCustomerCreditNoteResult>>
{
    public const string SalesReturnPrefix = "SR";

    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IFbrInvoiceService? _fbr;

    public CreateCustomerCreditNoteCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        IInventoryService inventory,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IFbrInvoiceService? fbr = null)
    {
        _context = context;
        _accounting = accounting;
        _inventory = inventory;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _fbr = fbr;
    }

    public async Task<Result<CreateCustomerCreditNoteResult>> Handle(CreateCustomerCreditNoteCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanCreateInvoice") && !_currentUser.HasPermission("CanManageCompany")
            && _currentUser.CurrentRole is not (Domain.Enums.UserRole.Owner or Domain.Enums.UserRole.Admin))
            return Result.Failure<CreateCustomerCreditNoteResult>("You do not have permission to issue credit notes.");

        var company = await _context.GetActiveCompanyAsync(cancellationToken);
        if (company is null) return Result.Failure<CreateCustomerCreditNoteResult>("No active company for this account. Please sign in again.");
        if (request.SalesTaxAmount < 0)
            return Result.Failure<CreateCustomerCreditNoteResult>("Sales tax can't be negative.");

        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.CompanyId == company.Id && !c.IsDeleted, cancellationToken);
        if (customer is null) return Result.Failure<CreateCustomerCreditNoteResult>("Customer not found.");

        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var date = request.Date?.Date ?? _dateTime.LocalNow.Date;

        // Lines against an item are worked in items and billed from the invoice; an amount over what was
        // issued is one lump sum, priced straight from what it says on the credit note.
        var hasLines = request.Lines is { Count: > 0 };
        var lines = request.Lines ?? [];
        var value = hasLines ? Math.Round(lines.Sum(l => l.Quantity * l.UnitPrice), 2) : Math.Round(request.Amount, 2);
        if (value <= 0)
            return Result.Failure<CreateCustomerCreditNoteResult>("Amount must be greater than zero.");

        var tax = Math.Round(request.SalesTaxAmount, 2);

        // Against a particular sale, work out what is still owed back so it can't be credited twice.
        SalesInvoice? sale = null;
        FbrDebitNote.Built? debitNote = null;
        if (request.SalesInvoiceId is { } saleId)
        {
            sale = await _context.SalesInvoices.AsNoTracking()
                .Include(i => i.Lines)
                .FirstOrDefaultAsync(i => i.Id == saleId && i.CompanyId == company.Id && !i.IsDeleted, cancellationToken);
            if (sale is null) return Result.Failure<CreateCustomerCreditNoteResult>("The invoice it is against wasn't found.");
            if (sale.CustomerId != customer.Id)
                return Result.Failure<CreateCustomerCreditNoteResult>($"Invoice {sale.InvoiceNumber} is for another customer.");
            if (sale.Status != DocumentStatus.Confirmed)
                return Result.Failure<CreateCustomerCreditNoteResult>($"Invoice {sale.InvoiceNumber} isn't a confirmed sale.");
            if (date < sale.InvoiceDate.Date)
                return Result.Failure<CreateCustomerCreditNoteResult>("The credit note can't be dated before the invoice.");

            var saleLines = sale.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();

            var earlierNotes = _context.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.SalesInvoiceId == saleId && !n.IsDeleted)
                .SelectMany(l => l.Lines.Where(x => !x.IsDeleted))
                .Select(l => new { l.ProductId, l.Quantity });
            var earlierReturns = _context.CustomerReturns.AsNoTracking()
                .Join(
                    _context.CustomerReturnLines.AsNoTracking(),
                    r => r.Id,
                    l => l.CustomerReturnId,
                    (r, l) => new { r, l })
                .Where(x => x.r.SalesInvoiceId == saleId && !x.r.IsDeleted && !x.l.IsDeleted && x.r.Status != DocumentStatus.Cancelled)
                .Select(l => new { l.l.ProductId, l.l.Quantity });
            var earlier = await earlierNotes.ToListAsync(cancellationToken);
            earlier.AddRange(await earlierReturns.ToListAsync(cancellationToken));

            var issued = saleLines.GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity) - earlier.Where(e => e.ProductId == g.Key).Sum(e => e.Quantity));

            foreach (var group in lines.Where(l => l.Quantity > 0).GroupBy(l => l.ProductId))
            {
                var name = saleLines.FirstOrDefault(l => l.ProductId == group.Key)?.ProductName;
                if (!issued.TryGetValue(group.Key, out var left))
                    return Result.Failure<CreateCustomerCreditNoteResult>($"An item isn't on invoice {sale.InvoiceNumber}.");
                if (group.Sum(l => l.Quantity) > left + 0.00001m)
                    return Result.Failure<CreateCustomerCreditNoteResult>($"Only {Math.Max(0, left):0.####} of {name} is left to credit on invoice {sale.InvoiceNumber}.");
            }

            // An amount still has to fit within the invoice's goods value after its discount.
            if (!hasLines && value > sale.SubTotal - sale.DiscountAmount)
                return Result.Failure<CreateCustomerCreditNoteResult>($"The credit is more than invoice {sale.InvoiceNumber}'s value.");

            // To reach FBR the goods that came back travel as a debit note against the sale's FBR invoice,
            // which FBR takes only for a buyer registered for sales tax.
            if (request.PostToFbr)
            {
                if (string.IsNullOrWhiteSpace(sale.FbrInvoiceNumber) || string.IsNullOrWhiteSpace(sale.FbrInvoiceData))
                    return Result.Failure<CreateCustomerCreditNoteResult>($"Invoice {sale.InvoiceNumber} wasn't posted to FBR, so the debit note can't be posted against it. Save it without posting to FBR.");
                if (!hasLines)
                    return Result.Failure<CreateCustomerCreditNoteResult>("To post to FBR, take the items from the invoice (FBR needs the items coming back).");
                if (FbrBuyerRules.NormalizeRegistrationType(customer.RegistrationType) != "Registered" || string.IsNullOrWhiteSpace(customer.NTNCNIC))
                    return Result.Failure<CreateCustomerCreditNoteResult>($"FBR takes a debit note only for a buyer registered for sales tax; {customer.Name} is unregistered. Save it without posting to FBR.");
                var dateProblem = FbrDebitNote.CheckDates(sale.InvoiceDate, date);
                if (dateProblem is not null) return Result.Failure<CreateCustomerCreditNoteResult>(dateProblem);

                // The items that came back, as the rows they were sold on.
                var used = new HashSet<int>();
                var returned = new List<FbrDebitNote.ReturnedLine>();
                foreach (var line in lines.Where(l => l.Quantity > 0))
                {
                    var at = -1;
                    for (var i = 0; i < saleLines.Count; i++)
                        if (saleLines[i].ProductId == line.ProductId && !used.Contains(i)) { at = i; break; }
                    if (at < 0) at = saleLines.FindIndex(l => l.ProductId == line.ProductId);
                    used.Add(at);
                    returned.Add(new FbrDebitNote.ReturnedLine(at, line.Quantity, at < 0 ? null : saleLines[at].Quantity));
                }

                var built = FbrDebitNote.Build(sale.FbrInvoiceData, sale.FbrInvoiceNumber, date, returned, request.Reason, request.Memo);
                if (built.IsFailure) return Result.Failure<CreateCustomerCreditNoteResult>(built.Error!);
                debitNote = built.Value;
                value = debitNote.Value;
                tax = debitNote.SalesTax;
            }
        }
        else if (request.PostToFbr)
        {
            return Result.Failure<CreateCustomerCreditNoteResult>("Choose the invoice it is against: FBR needs the sale's FBR invoice number.");
        }

        // Other taxes on the invoice share the return just like the tax does.
        var others = sale is null ? new OtherTaxes(0, 0, 0) : OtherTaxes.Share(sale, value);
        var total = value + tax + others.Total;

        // A return of the whole of a sale that was rounded gives the rounding back along with the goods.
        var roundOff = sale is not null && hasLines
            ? await ReturnRoundOff.SalesAsync(_context, sale.Id, sale.RoundOffAmount,
                lines.Where(l => l.Quantity > 0).Select(l => (l.ProductId, l.Quantity)), cancellationToken)
            : 0m;

        var documentNumber = await ReturnMath.NextNumberAsync(_context, company.Id, ReturnKind.Sales, cancellationToken);
        var companyOptions = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        if (companyOptions.CustomerCreditNotePage is { } page)
        {
            // A number the company files its notes under, through the same printed page the rest are.
            var used = await _context.CustomerCreditNotes.IgnoreQueryFilters()
                .Where(c => c.CompanyId == company.Id)
                .Select(c => c.DocumentNumber)
                .ToListAsync(cancellationToken);
            documentNumber = DocumentNumbers.NextInSeries(page, used);
        }

        if (!string.IsNullOrWhiteSpace(request.KeepNumber)) documentNumber = request.KeepNumber.Trim();
        var credit = new CustomerCreditNote(company.Id, documentNumber, customer.Id, total, date, request.Reason, _deviceService.DeviceId, user,
            goodsAmount: value, salesTaxAmount: tax);
        credit.SetSource(sale?.Id, request.Memo, user);
        credit.SetRoundOff(roundOff);
        total = credit.Amount;

        var lineNo = 1;
        var movedGoods = new List<(Product Product, decimal Quantity, decimal Cost)>();
        foreach (var line in lines.Where(l => l.Quantity > 0))
        {
            var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted, cancellationToken);
            if (product is null) return Result.Failure<CreateCustomerCreditNoteResult>("Product not found.");
            credit.AddLine(new CustomerCreditNoteLine(credit.Id, lineNo++, product.Id, product.Code, product.Name, line.Quantity, line.UnitPrice, _deviceService.DeviceId, user));
            movedGoods.Add((product, line.Quantity, line.UnitPrice));
        }

        // Post to FBR first. If FBR refuses, nothing was saved — LORNELOR and FBR never end up holding
        // different invoices.
        if (debitNote is not null)
        {
            if (_fbr is null) return Result.Failure<CreateCustomerCreditNoteResult>("FBR posting isn't available here.");
            var posted = await _fbr.PostInvoiceAsync(debitNote.Json, cancellationToken);
            if (posted.IsFailure)
                return Result.Failure<CreateCustomerCreditNoteResult>("Not posted to FBR, so nothing was saved in LORNELOR. " + posted.Error);
            credit.MarkFbrPosted(posted.Value!.InvoiceNumber ?? string.Empty, sale!.FbrInvoiceNumber!, debitNote.Json, user);
        }

        await _accounting.EnsureDefaultAccountsAsync(company.Id, user, cancellationToken);

        // One ledger, whichever form it came back in: a return is never taken from the customer's
        // balance twice.
        customer.AdjustBalance(-total, user);
        _context.CustomerCreditNotes.Add(credit);

        // Against a sale not collected when it was issued, what is still owed on the invoice draws down
        // by the credit, up to what is outstanding.
        if (sale is not null && !sale.IsCollectedOnIssue)
        {
            var paidInvoice = await _context.SalesInvoices.FirstAsync(i => i.Id == sale.Id, cancellationToken);
            var settled = paidInvoice.TotalAmount - paidInvoice.PaidAmount;
            if (settled > 0) paidInvoice.RecordPayment(Math.Min(settled, total), user);
        }

        var description = $"Credit note {documentNumber} for {customer.Name}" + (sale is null ? string.Empty : $" against {sale.InvoiceNumber}")
            + (string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : $" — {request.Reason.Trim()}");

        var journalLines = new List<JournalLineRequest>
        {
            new("4101099", value, 0, null, null), // Goods returned or allowed for
        };
        if (tax > 0)
            journalLines.Add(new JournalLineRequest("2102001", tax, 0, null, null)); // undoes the tax that was owed on them.
        if (others.FurtherTax > 0) journalLines.Add(new JournalLineRequest("2102002", others.FurtherTax, 0, null, null));
        if (others.Fed > 0) journalLines.Add(new JournalLineRequest("2102003", others.Fed, 0, null, null));
        if (others.AdvanceTax > 0) journalLines.Add(new JournalLineRequest("2102004", others.AdvanceTax, 0, null, null));
        if (ReturnRoundOff.SalesLine(roundOff, "Rounded off taken back") is { } roundingLine)
            journalLines.Add(roundingLine);
        journalLines.Add(new JournalLineRequest("1103001", 0, total, customer.Name, null)); // brings down what the customer owes.

        // Taken back into stock, the goods are received again at their cost, and the cost of goods
        // sold comes down by the same.
        if (request.RestockItems && movedGoods.Count > 0)
        {
            var warehouseId = sale?.WarehouseId ?? (await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, cancellationToken))?.Id ?? Guid.Empty;
            if (warehouseId != Guid.Empty)
            {
                var costOfGoods = 0m;
                foreach (var (product, quantity, _) in movedGoods)
                {
                    if (product.IsService) continue;
                    var atCost = await _context.ProductStocks.AsNoTracking()
                        .Where(s => s.CompanyId == company.Id && s.ProductId == product.Id && s.WarehouseId == warehouseId && !s.IsDeleted)
                        .Select(s => (decimal?)s.AverageCost)
                        .FirstOrDefaultAsync(cancellationToken) ?? product.CostPrice;

                    await _inventory.RecordMovementAsync(company.Id, new StockMovementRequest(
                        product.Id, warehouseId, StockTransactionType.SaleReturn, quantity, atCost,
                        DocumentReferenceType.CustomerCreditNote, credit.Id, documentNumber,
                        $"Credit note {documentNumber}", Date: date), user, cancellationToken);

                    costOfGoods += Math.Round(quantity * atCost, 2);
                }
                if (costOfGoods > 0)
                {
                    // Cost of goods sold came down when the goods went; it goes back up by the same.
                    journalLines.Add(new JournalLineRequest("1104001", costOfGoods, 0, null, null)); // stock in.
                    journalLines.Add(new JournalLineRequest("5101005", 0, costOfGoods, null, null)); // cost of goods reversed.
                }
            }
        }

        // Goods taken back but written off rather than kept: no stock comes in, and their cost moves
        // from cost of goods sold to damaged goods.
        if (!request.RestockItems && request.DamagedGoods && movedGoods.Count > 0)
        {
            var warehouseId = sale?.WarehouseId ?? (await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, cancellationToken))?.Id;
            var damageCost = 0m;
            foreach (var (product, quantity, _) in movedGoods)
            {
                if (product.IsService) continue;
                var atCost = warehouseId is null ? (decimal?)null : await _context.ProductStocks.AsNoTracking()
                    .Where(s => s.CompanyId == company.Id && s.ProductId == product.Id && s.WarehouseId == warehouseId && !s.IsDeleted)
                    .Select(s => s.AverageCost)
                    .FirstOrDefaultAsync(cancellationToken);
                damageCost += Math.Round(quantity * (atCost ?? product.CostPrice), 2);
            }
            if (damageCost > 0)
            {
                journalLines.Add(new JournalLineRequest("5101006", damageCost, 0, null, null)); // damaged goods.
                journalLines.Add(new JournalLineRequest("5101005", 0, damageCost, null, null)); // cost of goods reversed.
            }
        }

        var entryId = await _accounting.PostJournalEntryAsync(company.Id, date, JournalEntryType.Return, description, journalLines,
            DocumentReferenceType.CustomerCreditNote, credit.Id, documentNumber, user, cancellationToken);

        credit.SetJournalEntry(entryId, user);
        await _context.SaveChangesAsync(user, cancellationToken);

        return Result.Success(new CreateCustomerCreditNoteResult(credit.Id, documentNumber, entryId, customer.OutstandingBalance, credit.FbrInvoiceNumber, roundOff));
    }
}
