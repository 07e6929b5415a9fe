/*
 * Edits a saved, non-POS sales invoice that is still a draft, then either keeps it as a draft or
 * confirms it. Checks run first, in a fixed order: permission, active company, FBR input, the
 * invoice itself, books lock, status, customer, buyer tax rules, FBR quantities and stock. Only
 * then are the header and lines rebuilt on the tracked invoice entity, and taxes, extras and
 * rounding applied in sequence. On confirm it goes on to the credit check, the optional FBR post,
 * stock movements, COGS and a first save, then posts a journal entry and saves a second time.
 * Drafts are saved once and returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Products;
using DtoType = Lornelor.Application.Features.Purchases.DocumentLineInput;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class UpdateFullSalesInvoiceDraftCommandHandler : IRequestHandler<UpdateFullSalesInvoiceDraftCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly IFbrInvoiceService _fbrInvoiceService;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public UpdateFullSalesInvoiceDraftCommandHandler(
        IApplicationDbContext context,
        IInventoryService inventory,
        IAccountingService accounting,
        IFbrInvoiceService fbrInvoiceService,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _inventory = inventory;
        _accounting = accounting;
        _fbrInvoiceService = fbrInvoiceService;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
    }

    public async Task<Result<SalesInvoiceDto>> Handle(UpdateFullSalesInvoiceDraftCommand request, CancellationToken cancellationToken)
    {
        // Editing is gated on the permission named here, though the failure message speaks of
        // editing.
        if (!_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure<SalesInvoiceDto>("You do not have permission to edit invoices.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<SalesInvoiceDto>("No active company for this account. Please sign in again.");
        }

        // A draft may be saved with no lines at all; only confirming needs one.
        if (!request.SaveAsDraft && request.Lines.Count == 0)
        {
            return Result.Failure<SalesInvoiceDto>("Add at least one line.");
        }

        // FBR input is checked only when confirming. FbrLines must pair with Lines by count, so
        // three lines need three FBR line entries.
        if (request.PostToFbr && !request.SaveAsDraft)
        {
            if (request.FbrOptions is null || request.FbrLines is null || request.FbrLines.Count != request.Lines.Count)
            {
                return Result.Failure<SalesInvoiceDto>("FBR data is incomplete. Provide scenario ID and line tax details for each item.");
            }

            // The configuration is checked before the invoice is loaded, so a missing setup fails
            // before any entity is changed.
            var fbrConfig = await _fbrInvoiceService.EnsureConfiguredAsync(cancellationToken);
            if (fbrConfig.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(fbrConfig.Error);
            }
        }

        // The filter on company and soft deletion makes an id from another company read as not
        // found. Lines are included because ClearLines below replaces them.
        var invoice = await _context.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == request.InvoiceId && i.CompanyId == company.Id && !i.IsDeleted, cancellationToken);

        if (invoice is null)
        {
            return Result.Failure<SalesInvoiceDto>("Invoice not found.");
        }

        // Books lock applies to edits too.
        var bookLock = await BooksLock.CheckAsync(_context, company.Id, invoice.InvoiceDate, cancellationToken);
        if (bookLock is not null)
        {
            return Result.Failure<SalesInvoiceDto>($"Invoice {invoice.InvoiceNumber} is dated in a closed year. {bookLock}");
        }

        // This runs after the books-lock check, so a non-draft invoice dated in a closed year
        // reports the lock instead.
        if (invoice.Status != DocumentStatus.Draft)
        {
            return Result.Failure<SalesInvoiceDto>("Only draft invoices can be updated.");
        }

        if (invoice.IsPosSale)
        {
            return Result.Failure<SalesInvoiceDto>("POS sales cannot be edited from this screen.");
        }

        // The customer may differ from the invoice's current one, but must belong to the same
        // company.
        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.CompanyId == company.Id && !c.IsDeleted, cancellationToken);

        if (customer is null)
        {
            return Result.Failure<SalesInvoiceDto>("Customer not found.");
        }

        // Retail (unregistered) customers cannot be charged further/advance tax.
        if (!request.SaveAsDraft)
        {
            // This runs only on confirm, so a draft can hold further or advance tax for a retail
            // buyer until it is confirmed.
            var endConsumerTaxError = FbrBuyerRules.EndConsumerTaxError(
                customer.RegistrationType, request.Lines.Select(l => l.FbrScenarioId),
                request.FurtherTaxPercent, request.FurtherTaxAmount,
                request.AdvanceTaxPercent, request.AdvanceTaxAmount);
            if (endConsumerTaxError is not null)
            {
                return Result.Failure<SalesInvoiceDto>(endConsumerTaxError);
            }
        }

        var needsFbrQuantity = request.PostToFbr && !request.SaveAsDraft;
        // The lookup runs only when posting to FBR; otherwise the list stays null and the next
        // check passes.
        List<string>? noFbrQty = needsFbrQuantity ? await FbrQuantityMissingAsync(request.Lines, cancellationToken) : null;
        if (needsFbrQuantity && noFbrQty is { Count: > 0 })
        {
            return Result.Failure<SalesInvoiceDto>(FbrUnitsOfMeasure.FbrQuantityMissingMessage(noFbrQty));
        }

        if (!request.SaveAsDraft)
        {
            // Stock is checked against the requested lines before any change to the invoice.
            // Drafts skip it because they move no stock.
            var availabilityCheck = await SalesStockGuard.EnsureAvailableAsync(
                _context, company.Id, request.WarehouseId, request.Lines, cancellationToken);
            if (availabilityCheck.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(availabilityCheck.Error);
            }
        }

        // The user id is used when present, otherwise the username, as the audit string for every
        // call below.
        var userIdStr = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // From here on the tracked invoice is modified in memory. Changes persist only at
        // SaveChangesAsync.
        invoice.UpdateCustomer(customer.Id, customer.Name, userIdStr);
        invoice.SetWarehouse(request.WarehouseId);
        invoice.SetDueDate(request.DueDate, userIdStr);
        SalesInvoicePaymentHelper.ApplyCollectionPreferences(invoice, request.PaymentMode, userIdStr);
        // All existing lines are dropped and rebuilt from the request, so numbering restarts at 1.
        invoice.ClearLines(userIdStr);

        var lineNo = 1;
        decimal totalCogs = 0;
        // Stock movements are collected here and recorded later, after the tax, credit and FBR
        // steps, so a rejection in those steps records no movement.
        var pendingStock = new List<(Guid productId, decimal qty, decimal cost, DtoType line)>();
        foreach (var line in request.Lines)
        {
            // A zero or negative quantity is dropped from a draft but rejects a confirm.
            if (line.Quantity <= 0)
            {
                if (request.SaveAsDraft)
                {
                    continue;
                }

                return Result.Failure<SalesInvoiceDto>("Line quantity must be greater than zero.");
            }

            // Service lines add neither a stock movement nor COGS.
            if (line.IsServiceLine)
            {
                var service = await _context.Services.FirstOrDefaultAsync(s => s.Id == line.ServiceId && s.CompanyId == company.Id && !s.IsDeleted, cancellationToken);
                if (service is null)
                {
                    return Result.Failure<SalesInvoiceDto>("Service not found.");
                }

                invoice.AddLine(SalesInvoiceLine.ForService(
                    invoice.Id,
                    lineNo++,
                    service.Id,
                    service.Name,
                    line.Quantity,
                    line.UnitPrice,
                    _deviceService.DeviceId,
                    userIdStr));
                continue;
            }

            var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted, cancellationToken);
            if (product is null)
            {
                return Result.Failure<SalesInvoiceDto>("Product not found.");
            }

            invoice.AddLine(SalesInvoiceExtras.ProductLine(invoice.Id, lineNo++, product, line, _deviceService.DeviceId, userIdStr));

            if (!request.SaveAsDraft)
            {
                var stock = await _context.ProductStocks
                    .FirstOrDefaultAsync(s => s.CompanyId == company.Id && s.ProductId == product.Id && s.WarehouseId == request.WarehouseId && !s.IsDeleted, cancellationToken);

                // Cost is the warehouse's average cost, falling back to the product's cost price
                // when no stock row exists. Three units at 120 add 360 to totalCogs.
                var cost = stock?.AverageCost ?? product.CostPrice;

                pendingStock.Add((product.Id, line.Quantity, cost, line));
                totalCogs += line.Quantity * cost;
            }
        }

        // Taxes are computed only after every line is in place, because they depend on the line
        // totals.
        InvoiceTaxCalculator.ApplyToInvoice(invoice, request.SalesTaxPercent, request.FurtherTaxPercent, request.FedPercent, request.AdvanceTaxPercent, request.DiscountPercent,
            request.SalesTaxAmount, request.FurtherTaxAmount, request.FedPayableAmount, request.AdvanceTaxAmount, request.DiscountAmount, userIdStr);
        SalesInvoiceExtras.Apply(invoice, request.Extras, userIdStr);

        var companyOptions = CompanyOptions.Parse(company.SettingsJson);
        // Charges of the company's own are checked against the features enabled in its settings.
        var ownChargesError = SalesInvoiceExtras.ApplyOwn(invoice, request.Extras, companyOptions.Features, userIdStr);
        if (ownChargesError is not null)
        {
            return Result.Failure<SalesInvoiceDto>(ownChargesError);
        }

        var chargeError = await PendingCharges.TakeAsync(_context, company.Id, invoice, request.Extras?.PendingChargeIds, userIdStr, cancellationToken);
        if (chargeError is not null)
        {
            return Result.Failure<SalesInvoiceDto>(chargeError);
        }

        // Final total lands on a whole rupee.
        invoice.RoundToRupee(companyOptions.Invoice.RoundTotalToRupee, userIdStr);

        // The credit check uses the total after rounding. It is skipped for drafts, for payment
        // modes paid on issue, and when credit limits are not enforced.
        if (!request.SaveAsDraft && !SalesInvoicePaymentHelper.IsPaidOnIssue(request.PaymentMode) && companyOptions.Features.EnforceCreditLimits)
        {
            if (!customer.HasAvailableCredit(invoice.TotalAmount))
            {
                return Result.Failure<SalesInvoiceDto>($"Credit limit exceeded. Limit: {customer.CreditLimit:N2}, Outstanding: {customer.OutstandingBalance:N2}, Invoice: {invoice.TotalAmount:N2}");
            }
        }

        FbrInvoicePostResult? fbrPostResult = null;
        // The null checks repeat the earlier validation. On confirm with FBR they always hold, so
        // the first else-branch is reached only for drafts.
        if (request.PostToFbr && !request.SaveAsDraft && request.FbrOptions is not null && request.FbrLines is not null)
        {
            var fbrJsonResult = FbrInvoiceBuilder.BuildJson(
                company: company,
                customer: customer,
                invoiceNumber: invoice.InvoiceNumber,
                invoiceDate: invoice.InvoiceDate,
                options: request.FbrOptions,
                lines: request.FbrLines);

            if (fbrJsonResult.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(fbrJsonResult.Error);
            }

            var fbrResult = await _fbrInvoiceService.PostInvoiceAsync(fbrJsonResult.Value, cancellationToken);

            if (fbrResult.IsFailure)
            {
                // This returns before any stock movement or save, so the invoice stays a draft in
                // the database.
                return Result.Failure<SalesInvoiceDto>("Not posted to FBR, so the draft was not confirmed. " + fbrResult.Error);
            }

            fbrPostResult = fbrResult.Value;
            // The submitted JSON and FBR's number are stored now, so the first save keeps them even
            // if the journal entry fails later, and the invoice is not sent to FBR again.
            invoice.SetFbrData(true, fbrJsonResult.Value, userIdStr);
            invoice.MarkFbrPosted(userIdStr, fbrPostResult.InvoiceNumber);
        }
        else if (request.PostToFbr)
        {
            // A draft can keep the FBR flag without a payload; the JSON is built only when it is
            // confirmed.
            invoice.SetFbrData(true, null, userIdStr);
        }
        else
        {
            invoice.SetFbrData(false, null, userIdStr);
        }

        if (!request.SaveAsDraft)
        {
            decimal movedCost = 0;
            // Each movement issues a negative quantity from the chosen warehouse, dated at the
            // invoice date and carrying the line's batch and serials.
            foreach (var (productId, qty, cost, p) in pendingStock)
            {
                var movement = await _inventory.RecordMovementAsync(
                    company.Id,
                    new StockMovementRequest(
                        productId,
                        request.WarehouseId,
                        StockTransactionType.SalesInvoice,
                        -qty,
                        cost,
                        DocumentReferenceType.SalesInvoice,
                        invoice.Id,
                        invoice.InvoiceNumber,
                        BatchNo: p.BatchNo,
                        ExpiryDate: null,
                        Serials: p.SerialList, Date: invoice.InvoiceDate),
                    userIdStr,
                    cancellationToken);

                // Inventory valuation is the authority: the COGS booked follows the cost
                // the movement valued each line at.
                movedCost += movement.IssueCost;
            }

            // The estimate is replaced only when it differs by 0.005 or more. An estimate of
            // 360.00 against a moved cost of 358.4567 becomes 358.46, while a gap of 0.004 keeps
            // 360.00.
            if (pendingStock.Count > 0 && Math.Abs(movedCost - totalCogs) >= 0.005m)
            {
                totalCogs = Math.Round(movedCost, 2);
            }

            // Confirm comes before the COGS and collection steps that follow it on the confirmed
            // invoice.
            invoice.Confirm(userIdStr);
            invoice.SetCostOfGoodsSold(totalCogs, userIdStr);
            SalesInvoicePaymentHelper.ApplyConfirmedCollection(invoice, customer, userIdStr);
            CollectorLiabilityHelper.ApplyInvoiceCollectorAttribution(invoice, _currentUser.UserId, _currentUser.CurrentRole, userIdStr);
        }

        // The recurring schedule is applied for drafts and confirms alike, before the first save.
        await RecurringInvoiceScheduleUpsert.ApplyAsync(
            _context, company.Id, invoice.Id, customer.Id, request.WarehouseId, invoice.InvoiceDate, request.DueDate, request.Recurring, _deviceService.DeviceId, userIdStr, cancellationToken);

        // This is the first save, and for a draft the only one.
        await _context.SaveChangesAsync(userIdStr, cancellationToken);

        if (request.SaveAsDraft)
        {
            return Result.Success(SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date, "Draft updated."));
        }

        // Default accounts are ensured before any account code is posted to.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userIdStr, cancellationToken);
        // The collection or receivable line comes first. Revenue is split on the net of discount,
        // so a subtotal of 1000 with a discount of 100 spreads 900 across the revenue lines.
        List<JournalLineRequest> journalLines =
        [
            SalesInvoicePaymentHelper.CreateCollectionOrReceivableLine(invoice, _currentUser.CurrentRole),
            ..await ItemAccounts.RevenueLinesAsync(_context, invoice.CompanyId, invoice.Lines, invoice.SubTotal - invoice.DiscountAmount, cancellationToken)
        ];

        if (invoice.TaxAmount > 0)
        {
            // Each tax goes as a credit to its own fixed account code, and only when it is
            // positive.
            journalLines.Add(new JournalLineRequest("2102001", 0m, invoice.TaxAmount));
        }

        if (invoice.FurtherTaxAmount > 0)
        {
            journalLines.Add(new JournalLineRequest("2102002", 0m, invoice.FurtherTaxAmount));
        }

        if (invoice.FedPayableAmount > 0)
        {
            journalLines.Add(new JournalLineRequest("2102003", 0m, invoice.FedPayableAmount));
        }

        if (invoice.AdvanceTaxAmount > 0)
        {
            journalLines.Add(new JournalLineRequest("2102004", 0m, invoice.AdvanceTaxAmount));
        }

        if (invoice.DeliveryCharges > 0)
        {
            // Delivery charges are credited to an account looked up per company, not to a fixed
            // code.
            var deliveryAccount = await SalesInvoiceExtras.DeliveryAccountAsync(_context, company.Id, cancellationToken);
            journalLines.Add(new JournalLineRequest(deliveryAccount, 0m, invoice.DeliveryCharges));
        }

        journalLines.AddRange(SalesInvoiceExtras.ChargeLines(invoice));
        // A round-off line is added only when the rounding step produced one.
        if (SalesInvoiceExtras.RoundOffLine(invoice) is { } roundOffLine)
        {
            journalLines.Add(roundOffLine);
        }

        // Dr 5101005 / Cr 1104001
        if (totalCogs > 0)
        {
            // A debit and a credit of the same amount keep the COGS pair balanced. Invoices
            // without stocked products skip it.
            journalLines.Add(new JournalLineRequest("5101005", totalCogs, 0m));
            journalLines.Add(new JournalLineRequest("1104001", 0m, totalCogs));
        }

        var journalEntryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            invoice.InvoiceDate,
            JournalEntryType.SalesInvoice,
            $"Sales invoice {invoice.InvoiceNumber}",
            journalLines,
            DocumentReferenceType.SalesInvoice,
            invoice.Id,
            invoice.InvoiceNumber,
            userIdStr,
            cancellationToken);

        // The journal id is known only after posting, which is why a second save follows.
        invoice.SetJournalEntry(journalEntryId, userIdStr);

        // This second save stores the journal link set after the first save.
        await _context.SaveChangesAsync(userIdStr, cancellationToken);

        // The FBR invoice number is added to the message only when a post happened on this call.
        if (fbrPostResult is not null)
        {
            return Result.Success(
                SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date, $"Invoice confirmed and posted to FBR. FBR invoice {fbrPostResult.InvoiceNumber}."));
        }

        return Result.Success(SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date));
    }

    /// <summary>Names of products whose lines have a display unit but no FBR quantity.</summary>
    private async Task<List<string>> FbrQuantityMissingAsync(
        IReadOnlyList<DtoType> lines, CancellationToken ct)
    {
        // A line is a candidate when it has a display unit, its display quantity is not greater
        // than zero, and it names a product. Lines without a product id, such as service lines,
        // are never candidates.
        var candidates = lines
            .Where(l => !string.IsNullOrWhiteSpace(l.DisplayUnit)
                        && l is { DisplayQuantity: not > 0m }
                        && l.ProductId != Guid.Empty)
            .ToList();
        // Returns early so no query runs when no line qualifies.
        if (candidates.Count == 0)
        {
            return [];
        }

        // Product ids are made distinct so all names and units come from one query.
        var ids = candidates
            .Select(l => l.ProductId)
            .Distinct()
            .ToList();

        // A read-only projection of id, name and unit is enough, so the products are not tracked.
        var products = await _context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.UnitOfMeasure })
            .ToDictionaryAsync(p => p.Id, ct);

        // The line's own unit takes precedence over the product's. Lines whose product is not
        // found are dropped, and each product name appears once even when it is on several lines.
        return candidates.Where(l =>
                    products.TryGetValue(l.ProductId, out var p)
                    && FbrUnitsOfMeasure.FbrQuantityMissing(
                        l.DisplayUnit,
                        l.DisplayQuantity,
                        l.UnitOfMeasure ?? p.UnitOfMeasure))
            .Select(l => products[l.ProductId].Name)
            .Distinct()
            .ToList();
    }
}
