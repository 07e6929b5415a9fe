/*
 * Checks out a till cart as a POS sales invoice, or files it as a held tab. Handle runs one path:
 * it checks permission, company, cart, warehouse and customer, loads the cart's products and
 * services, checks stock, then builds the invoice with costed lines, discount, tax and rounding. A
 * tab is saved and returned at that point. A sale goes on to split the tender, record the stock
 * movements, correct the cost of sales to what they relieved, and adjust the customer's balance.
 * It then saves, posts one journal entry and saves again to link it, so the invoice and stock are
 * committed before the books are written.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

/// <summary>
/// The checkout at the till. A sale is a POS sales invoice posted the way a sales invoice is:
/// stock leaves the warehouse at its running cost, and one journal entry debits what was taken
/// (cash, card/wallet into the bank, the rest on the customer's account) and credits sales, tax
/// and the round-off, with cost of sales against stock. An open tab (SaveAsDraft) is filed as a
/// held POS draft: no stock, no books, no token — RecallPosSale brings it back.
/// </summary>
public sealed class ProcessPosSaleCommandHandler : IRequestHandler<ProcessPosSaleCommand, Result<PosSaleResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public ProcessPosSaleCommandHandler(
        IApplicationDbContext context,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService audit)
    {
        _context = context;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _audit = audit;
    }

    /// <summary>
    /// Returns a failure Result for every refused case. Nothing is saved before the draft or sale
    /// branch reaches SaveChangesAsync, so a refusal leaves no rows behind.
    /// </summary>
    public async Task<Result<PosSaleResult>> Handle(ProcessPosSaleCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanCreateInvoice"))
            return Result.Failure<PosSaleResult>("You do not have permission to process POS sales.");

        // A Guid.Empty company in scope counts as none and fails here.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PosSaleResult>();

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken, companyId);
        // Uses the same text as TenantScope.MissingCompanyMessage, so both failures read alike at
        // the till.
        if (company is null)
            return Result.Failure<PosSaleResult>("No active company for this account. Please sign in again.");

        if (request.Lines is null || request.Lines.Count == 0)
            return Result.Failure<PosSaleResult>("Cart is empty.");
        // A zero quantity is refused as well as a negative one, while a price of exactly zero is
        // allowed by the next check.
        if (request.Lines.Any(l => l.Quantity <= 0))
            return Result.Failure<PosSaleResult>("Line quantity must be greater than zero.");
        if (request.Lines.Any(l => l.UnitPrice < 0))
            return Result.Failure<PosSaleResult>("A price can't be below zero.");

        // The warehouse must belong to this company and be live. A foreign or deleted id fails
        // before any stock is read.
        var warehouseOk = await _context.Warehouses.AsNoTracking()
            .AnyAsync(w => w.Id == request.WarehouseId && w.CompanyId == company.Id && !w.IsDeleted, cancellationToken);
        if (!warehouseOk)
            return Result.Failure<PosSaleResult>("Warehouse not found.");

        // Stamps every row this handler writes; it falls back to the username, then to an empty
        // string.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username ?? string.Empty;
        var options = CompanyOptions.Parse(company.SettingsJson);

        // ---- Customer: the one chosen, else the company's walk-in customer ----------------
        Customer? customer;
        // A Guid.Empty customer id counts as no choice and falls through to the walk-in customer.
        if (request.CustomerId is { } customerId && customerId != Guid.Empty)
        {
            // Tracked, unlike the other reads, because AdjustBalance later changes this customer
            // and the next SaveChangesAsync writes it.
            customer = await _context.Customers.FirstOrDefaultAsync(
                c => c.Id == customerId && c.CompanyId == company.Id && !c.IsDeleted, cancellationToken);
            if (customer is null)
                return Result.Failure<PosSaleResult>("Customer not found.");
            if (!customer.IsActive)
                return Result.Failure<PosSaleResult>("Selected customer is inactive.");
        }
        else
        {
            // The walk-in customer is found by code. On first use it is created and added, and it
            // is saved with the tab or sale. The active check above applies only to a chosen
            // customer.
            customer = await _context.Customers.FirstOrDefaultAsync(
                c => c.CompanyId == company.Id && !c.IsDeleted && c.Code == InvoiceCustomerSearch.WalkInCode,
                cancellationToken);
            if (customer is null)
            {
                customer = new Customer(company.Id, InvoiceCustomerSearch.WalkInCode,
                    InvoiceCustomerSearch.WalkInName, _deviceService.DeviceId, userId);
                _context.Customers.Add(customer);
            }
        }

        // Decided by code, so a chosen customer that carries the walk-in code is treated as
        // walk-in too.
        var isWalkIn = customer.Code == InvoiceCustomerSearch.WalkInCode;
        // A named walk-in (a tab or a phone order) keeps the name typed at the till.
        var customerName = !string.IsNullOrWhiteSpace(request.CustomerName)
            ? request.CustomerName.Trim()
            : customer.Name;

        // A held tab may stay on the walk-in customer because nothing is owed until it becomes a
        // sale.
        if (request.OnAccount && isWalkIn && !request.SaveAsDraft)
            return Result.Failure<PosSaleResult>("Choose the customer to put the sale on account.");

        // ---- The bill: lines, discount, tax, rounding -------------------------------------
        var productIds = request.Lines.Where(l => !l.IsServiceLine).Select(l => l.ProductId).Distinct().ToList();
        var products = await _context.Products
            .Where(p => productIds.Contains(p.Id) && p.CompanyId == company.Id && !p.IsDeleted)
            .ToDictionaryAsync(p => p.Id, cancellationToken);
        var serviceIds = request.Lines.Where(l => l.IsServiceLine).Select(l => l.ServiceId!.Value).Distinct().ToList();
        var services = await _context.Services
            .Where(s => serviceIds.Contains(s.Id) && s.CompanyId == company.Id && !s.IsDeleted)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Any id that is not among this company's live products or services fails the whole cart.
        // This covers deleted and cross-company ids.
        if (request.Lines.Any(l => l.IsServiceLine ? !services.ContainsKey(l.ServiceId!.Value) : !products.ContainsKey(l.ProductId)))
            return Result.Failure<PosSaleResult>("An item in the cart was not found. Search it again.");

        // A tab claims no stock, so only a real sale is checked for availability.
        if (!request.SaveAsDraft)
        {
            var stockCheck = await SalesStockGuard.EnsureAvailableAsync(
                _context, company.Id, request.WarehouseId, request.Lines, cancellationToken);
            if (stockCheck.IsFailure)
                return Result.Failure<PosSaleResult>(stockCheck.Error);
        }

        var saleDate = _dateTime.LocalNow;
        // Taken before the draft branch, so a held tab also carries a POS invoice number.
        var invoiceNumber = company.GetNextPosInvoiceNumber();
        var invoice = new SalesInvoice(company.Id, invoiceNumber, customer.Id, customerName, saleDate,
            DocumentStatus.Draft, _deviceService.DeviceId, userId);
        invoice.SetWarehouse(request.WarehouseId);

        // Numbers follow cart order, with service lines included; ToResult sorts the receipt by
        // these numbers.
        var lineNo = 1;
        // Stock-out is only collected here and recorded after the tender checks. A sale refused
        // for short cash therefore leaves no stock movement.
        var pendingStock = new List<(Guid ProductId, decimal Quantity, decimal Cost)>();
        decimal totalCogs = 0;
        foreach (var line in request.Lines)
        {
            if (line.IsServiceLine)
            {
                var service = services[line.ServiceId!.Value];
                invoice.AddLine(SalesInvoiceLine.ForService(invoice.Id, lineNo++, service.Id, service.Name,
                    line.Quantity, line.UnitPrice, _deviceService.DeviceId, userId));
                continue;
            }

            var product = products[line.ProductId];
            invoice.AddLine(SalesInvoiceExtras.ProductLine(
                invoice.Id, lineNo++, product, line, _deviceService.DeviceId, userId));
            // Tabs and products flagged as services get a line but no cost and no stock movement.
            if (request.SaveAsDraft || product.IsService)
                continue;

            // Costed at this warehouse's running average, as a sales invoice is.
            var stock = await _context.ProductStocks.AsNoTracking().FirstOrDefaultAsync(
                s => s.CompanyId == company.Id && s.ProductId == product.Id
                     && s.WarehouseId == request.WarehouseId && !s.IsDeleted, cancellationToken);
            // Falls back to the product's cost price when this warehouse has no stock row. For
            // example, 3 units at an average of 40 add 120 to totalCogs.
            var cost = stock?.AverageCost ?? product.CostPrice;
            pendingStock.Add((product.Id, line.Quantity, cost));
            totalCogs += line.Quantity * cost;
        }

        // The bill discount is an amount, capped at the bill; tax is the till's rate on what is
        // left (the rate GetPosContext gives the till: none while the taxes feature is off).
        var subTotal = invoice.Lines.Sum(l => l.LineTotal);
        // The discount is rounded to 2 places and capped at the subtotal, so a 600 discount on a
        // 500 bill becomes 500.
        var discount = Math.Min(Math.Round(request.DiscountAmount, 2), subTotal);
        var taxPercent = options.Features.Taxes ? company.SalesTaxRatePercent : 0m;
        // Worked through: subtotal 1000, discount 50 and a 17% rate give 950 × 0.17 = 161.50. A
        // half-paisa result rounds away from zero.
        var tax = Math.Round((subTotal - discount) * taxPercent / 100m, 2, MidpointRounding.AwayFromZero);
        // Only the bill discount and this tax are passed; every other amount goes in as zero.
        InvoiceTaxCalculator.ApplyToInvoice(invoice, 0m, 0m, 0m, 0m, 0m, tax, 0m, 0m, 0m, discount, userId);
        invoice.RoundToRupee(options.Invoice.RoundTotalToRupee, userId);
        // Read after rounding, so the tender checks below work on the rounded bill.
        var total = invoice.TotalAmount;

        // ---- An open tab: filed, nothing posted ------------------------------------------
        if (request.SaveAsDraft)
        {
            // A tab changes no stock, books or customer balance. It gets no token, and the result
            // reports zero tender.
            invoice.MarkAsPosDraft(userId);
            invoice.SetDescription("POS tab", userId);
            _context.SalesInvoices.Add(invoice);
            await _context.SaveChangesAsync(userId, cancellationToken);

            await _audit.LogAsync("POS", nameof(SalesInvoice), invoice.Id, AuditAction.Create,
                $"POS tab {invoice.InvoiceNumber} held for {customerName} ({total:N2})",
                cancellationToken: cancellationToken);

            return Result.Success(ToResult(invoice, null, 0m, 0m, 0m, 0m, 0m, request.PaymentMethod));
        }

        // ---- Tender: card and wallet as given, cash covers the rest ----------------------
        var card = Math.Round(request.CardPaid, 2);
        var wallet = Math.Round(request.WalletPaid, 2);
        // A single-method EFT sale sends no split: the whole bill goes on that method.
        if (card == 0 && wallet == 0)
        {
            // A Cash method with no split leaves both at zero, so cash covers the whole bill.
            if (request.PaymentMethod == PosPaymentMethod.Card) card = total;
            else if (request.PaymentMethod == PosPaymentMethod.Wallet) wallet = total;
        }

        // For example, on a 1000 bill, card 700 plus wallet 400 is refused.
        if (card + wallet > total)
            return Result.Failure<PosSaleResult>(
                $"Card and wallet together ({card + wallet:N2}) can't be more than the bill ({total:N2}).");

        var cashDue = total - card - wallet;
        var tendered = Math.Round(request.AmountPaid, 2);
        decimal cash, onAccount, change;
        // With cash due at 800, tendering 500 gives cash 500 and 300 on account. Tendering 900
        // gives cash 800, nothing owed and 100 change.
        if (request.OnAccount)
        {
            // Home delivery: what is paid at the door is taken, the rest goes on account.
            cash = Math.Min(tendered, cashDue);
            onAccount = cashDue - cash;
            change = Math.Max(0m, tendered - cashDue);
        }
        else
        {
            // With cash due at 800, tendering 1000 gives cash 800 and 200 change; tendering 700 is
            // refused.
            if (tendered < cashDue)
                return Result.Failure<PosSaleResult>(
                    $"Cash received ({tendered:N2}) is less than the amount due ({cashDue:N2}).");
            cash = cashDue;
            onAccount = 0m;
            change = tendered - cashDue;
        }

        // How the bill was settled: on account when any of it is owed, else cash when cash was
        // taken, else the bank (card/wallet).
        InvoicePaymentMode? paymentMode = onAccount > 0 ? null
            : cash > 0 ? InvoicePaymentMode.Cash
            : InvoicePaymentMode.Bank;
        // A single tender names the method whatever was requested. Only a mixed split keeps the
        // requested method. A zero bill reads as Cash.
        var method = card == 0 && wallet == 0 ? PosPaymentMethod.Cash
            : cash == 0 && wallet == 0 ? PosPaymentMethod.Card
            : cash == 0 && card == 0 ? PosPaymentMethod.Wallet
            : request.PaymentMethod;

        SalesInvoicePaymentHelper.ApplyCollectionPreferences(invoice, paymentMode, userId);
        // When no token is asked for, this stays null; the ! does not change it, so MarkAsPosSale
        // receives null.
        var token = request.IssueToken ? company.GetNextPosTokenNumber(saleDate) : null;
        // PaidAmount holds what was handed over (the receipt's tendered figure); the split keeps
        // what each tender actually settled, which is what the till day counts.
        invoice.MarkAsPosSale(token!, method, onAccount > 0 ? cash + card + wallet : tendered + card + wallet, userId);
        // These three amounts sum to the settled part of the bill; the owed part is kept apart as
        // onAccount.
        invoice.SetPosPayments(cash, card, wallet, userId);
        invoice.SetDescription(onAccount > 0 ? "POS sale on account" : "POS sale", userId);
        // Set from warehouse averages first and replaced below if the movements relieved a
        // different cost.
        invoice.SetCostOfGoodsSold(totalCogs, userId);

        // ---- Stock out -------------------------------------------------------------------
        var movedCost = 0m;
        foreach (var (productId, quantity, cost) in pendingStock)
        {
            // A negative quantity of type Sale, referenced to this invoice's id and number, takes
            // the goods out of the warehouse.
            var movement = await _inventory.RecordMovementAsync(
                company.Id,
                new StockMovementRequest(
                    productId,
                    request.WarehouseId,
                    StockTransactionType.Sale,
                    -quantity,
                    cost,
                    DocumentReferenceType.SalesInvoice,
                    invoice.Id,
                    invoiceNumber,
                    "POS sale"),
                userId,
                cancellationToken);
            // Adds up the cost each movement actually relieved, which can differ from the average
            // read earlier.
            movedCost += movement.IssueCost;
        }

        // The books carry what the issue rows were relieved at.
        if (pendingStock.Count > 0 && Math.Abs(movedCost - totalCogs) >= 0.005m)
        {
            // Applies only when the two differ by half a paisa or more. For example, averages of
            // 120.00 against issue costs of 118.40 put 118.40 on the invoice and in the journal.
            totalCogs = Math.Round(movedCost, 2);
            invoice.SetCostOfGoodsSold(totalCogs, userId);
        }

        // Only the unpaid part raises the customer's balance; the tracked customer is written by
        // the save below.
        if (onAccount > 0)
            customer.AdjustBalance(onAccount, userId);
        // Records who collected the money. The cash line below reads CollectedByUserId from this.
        CollectorLiabilityHelper.ApplyInvoiceCollectorAttribution(
            invoice, _currentUser.UserId, _currentUser.CurrentRole, userId);

        // This commits the invoice, stock movements and customer balance before any journal
        // exists; the journal id is attached by the second save.
        _context.SalesInvoices.Add(invoice);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // ---- Books -----------------------------------------------------------------------
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        var journalLines = new List<JournalLineRequest>();
        // Debits add up to cash + card + wallet + on account, which is the rounded total. Credits
        // give the same figure: discounted merchandise plus tax, with the round-off line making up
        // the difference.
        if (cash > 0)
        {
            // A cashier's takings are owed by the cashier until remitted.
            var cashAccount = invoice.CollectedByUserId is not null
                ? CollectorLiabilityHelper.DueFromCollectorsAccount
                : SalesInvoicePaymentHelper.CollectionAccountCode(InvoicePaymentMode.Cash);
            journalLines.Add(new JournalLineRequest(cashAccount, cash, 0m, "Cash"));
        }
        if (card > 0)
            journalLines.Add(new JournalLineRequest(
                SalesInvoicePaymentHelper.CollectionAccountCode(InvoicePaymentMode.Bank), card, 0m, "Card"));
        // Card and wallet both go to the bank collection account, as separate labelled lines.
        if (wallet > 0)
            journalLines.Add(new JournalLineRequest(
                SalesInvoicePaymentHelper.CollectionAccountCode(InvoicePaymentMode.Bank), wallet, 0m, "Wallet"));
        // The owed part is debited to a fixed account code.
        if (onAccount > 0)
            journalLines.Add(new JournalLineRequest("1103001", onAccount, 0m, "On account"));

        // Excludes tax and round-off, which get their own lines. The revenue lines spread this
        // amount over the accounts of the invoice's items.
        var merchandiseValue = invoice.SubTotal - invoice.DiscountAmount;
        journalLines.AddRange(await ItemAccounts.RevenueLinesAsync(
            _context, company.Id, invoice.Lines, merchandiseValue, cancellationToken));
        if (invoice.TaxAmount > 0)
            journalLines.Add(new JournalLineRequest("2102001", 0m, invoice.TaxAmount));
        // Returns null when rounding left the total unchanged, and then no line is added.
        var roundOff = SalesInvoiceExtras.RoundOffLine(invoice);
        if (roundOff is not null)
            journalLines.Add(roundOff);
        // An equal debit and credit, so the cost of sales never upsets the journal's balance.
        if (totalCogs > 0)
        {
            journalLines.Add(new JournalLineRequest("5101005", totalCogs, 0m));
            journalLines.Add(new JournalLineRequest("1104001", 0m, totalCogs));
        }

        var journalId = await _accounting.PostJournalEntryAsync(
            company.Id,
            invoice.InvoiceDate,
            JournalEntryType.SalesInvoice,
            $"POS sale {invoiceNumber}",
            journalLines,
            DocumentReferenceType.SalesInvoice,
            invoice.Id,
            invoiceNumber,
            userId,
            cancellationToken);
        // The second save links the posted journal to the invoice.
        invoice.SetJournalEntry(journalId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);

        await _audit.LogAsync("POS", nameof(SalesInvoice), invoice.Id, AuditAction.Create,
            $"POS sale {invoice.InvoiceNumber} ({total:N2}) — cash {cash:N2}, card {card:N2}, wallet {wallet:N2}, on account {onAccount:N2}",
            cancellationToken: cancellationToken);

        // Cash plus change is always the cash tendered, in either branch, so the receipt shows
        // tendered + card + wallet.
        return Result.Success(ToResult(invoice, token, cash + card + wallet + change, change, cash, card, wallet, method, onAccount));
    }

    /// <summary>
    /// An empty token becomes null on the receipt. onAccount defaults to zero for the tab call,
    /// which does not pass it.
    /// </summary>
    private static PosSaleResult ToResult(SalesInvoice invoice, string? token, decimal amountPaid, decimal change,
        decimal cash, decimal card, decimal wallet, PosPaymentMethod method, decimal onAccount = 0m) =>
        new(invoice.Id,
            invoice.InvoiceNumber,
            string.IsNullOrEmpty(token) ? null : token,
            invoice.CustomerName,
            invoice.SubTotal,
            invoice.TaxAmount,
            invoice.DiscountAmount,
            invoice.TotalAmount,
            amountPaid,
            change,
            method,
            invoice.InvoiceDate,
            invoice.Lines.OrderBy(l => l.LineNumber)
                .Select(l => new PosCartLineDto(l.ProductId, l.ProductCode, l.ProductName, l.Quantity,
                    l.UnitPrice, l.LineTotal, l.DiscountAmount))
                .ToList(),
            cash,
            card,
            wallet,
            onAccount);
}
