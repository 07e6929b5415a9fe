/*
 * Creates a sales invoice from a command, either as a draft or as a posted sale with stock, FBR
 * and accounting effects. Handle first runs its checks in turn: permission, active company, lines,
 * FBR data and configuration, customer, end-consumer tax, FBR quantities, stock, and whether
 * services and goods are mixed. Any failed check returns a failure before the invoice is added to
 * the context. It then numbers and builds the invoice, prices each product line at the warehouse's
 * average cost, applies taxes, extras, pending charges and rounding, and checks the credit limit.
 * FBR is posted before anything is saved, and stock is issued after that. The invoice is then
 * saved up to three times: once for the invoice (a draft returns here), once after the collection
 * is applied, and once after the journal entry is linked.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// MediatR handler for CreateFullSalesInvoiceCommand; every failure is returned as a Result with a
/// message, not thrown.
/// </summary>
public sealed class CreateFullSalesInvoiceCommandHandler : IRequestHandler<CreateFullSalesInvoiceCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly IFbrInvoiceService _fbrInvoiceService;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Supplies the DeviceId stamped on the invoice, its lines and the recurring schedule.
    /// </summary>
    private readonly IDeviceService _deviceService;
    /// <summary>
    /// LocalNow.Date is both the default invoice date and the date passed to the DTO mapper.
    /// </summary>
    private readonly IDateTimeProvider _dateTime;

    public CreateFullSalesInvoiceCommandHandler(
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

    public async Task<Result<SalesInvoiceDto>> Handle(CreateFullSalesInvoiceCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure<SalesInvoiceDto>("You do not have permission to create invoices.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<SalesInvoiceDto>("No active company for this account. Please sign in again.");
        }

        // A draft may be saved with no lines; only a posted invoice needs one.
        if (!request.SaveAsDraft && request.Lines.Count == 0)
        {
            return Result.Failure<SalesInvoiceDto>("Add at least one line.");
        }

        if (request.PostToFbr && !request.SaveAsDraft)
        {
            // FbrLines must pair one to one with request lines, so a count mismatch is rejected
            // before any line is built.
            if (request.FbrOptions is null || request.FbrLines is null || request.FbrLines.Count != request.Lines.Count)
            {
                return Result.Failure<SalesInvoiceDto>(
                    "FBR data is incomplete. Provide scenario ID and line tax details for each item.");
            }

            // FBR configuration is checked before the customer lookup, so a misconfigured account
            // fails early.
            var configured = await _fbrInvoiceService.EnsureConfiguredAsync(cancellationToken);
            if (configured.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(configured.Error);
            }
        }

        // The customer must belong to the active company and not be soft-deleted.
        var customer = await _context.Customers.FirstOrDefaultAsync(
            c => c.Id == request.CustomerId && c.CompanyId == company.Id && !c.IsDeleted,
            cancellationToken);
        if (customer is null)
        {
            return Result.Failure<SalesInvoiceDto>("Customer not found.");
        }

        // Validate before computing FBR
        if (!request.SaveAsDraft)
        {
            // Gets the scenario ID of every line plus the further and advance tax figures; a
            // non-null string is the error to return.
            var endConsumerError = FbrBuyerRules.EndConsumerTaxError(
                customer.RegistrationType,
                request.Lines.Select(l => l.FbrScenarioId),
                request.FurtherTaxPercent,
                request.FurtherTaxAmount,
                request.AdvanceTaxPercent,
                request.AdvanceTaxAmount);
            if (endConsumerError != null)
                return Result.Failure<SalesInvoiceDto>(endConsumerError);
        }

        if (request.PostToFbr && !request.SaveAsDraft)
        {
            // Runs only when posting to FBR; the result is the list of product names whose display
            // quantity is missing.
            var missingQty = await FbrQuantityMissingAsync(request.Lines, cancellationToken);
            if (missingQty.Count > 0)
            {
                return Result.Failure<SalesInvoiceDto>(FbrUnitsOfMeasure.FbrQuantityMissingMessage(missingQty));
            }
        }

        if (!request.SaveAsDraft)
        {
            // The stock check covers the whole request against the one warehouse before any line
            // is built; drafts skip it.
            var stockCheck = await SalesStockGuard.EnsureAvailableAsync(
                _context,
                company.Id,
                request.WarehouseId,
                request.Lines,
                cancellationToken);
            if (stockCheck.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(stockCheck.Error);
            }
        }

        // Lines with an empty ProductId are left out, so only product lines decide the services
        // flag below.
        var productIds = request.Lines.Where(l => l.ProductId != Guid.Empty).Select(l => l.ProductId).Distinct().ToList();
        var productServiceStates = await _context.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => p.IsService)
            .ToListAsync(cancellationToken);
        // For example, states [true, true] give true, [true, false] give false and are rejected
        // below as a mix, and an empty list gives false.
        var productLinesAreServices = productServiceStates.Count > 0 && productServiceStates.All(s => s);
        if (productServiceStates.Any(s => s) && !productLinesAreServices)
        {
            return Result.Failure<SalesInvoiceDto>(
                "Put services on an invoice of their own: services are kept for the accounts only and aren't sent to FBR.");
        }

        // An invoice of services only may be posted to the books, but not to FBR.
        if (productLinesAreServices && request.PostToFbr && !request.SaveAsDraft)
        {
            return Result.Failure<SalesInvoiceDto>(
                "An invoice of services is for the accounts only and isn't sent to FBR.");
        }

        // The user ID as text, or the username when there is no ID; it is stamped on every change
        // below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        string invoiceNumber;
        // A kept number is used only when it is non-empty and VoucherApprovals allows it;
        // otherwise DocumentNumbers issues the next one.
        if (request.KeepNumber is { Length: > 0 } kept
            && Lornelor.Application.Features.Vouchers.VoucherApprovals.MayKeepNumber(request))
        {
            invoiceNumber = kept;
        }
        else
        {
            // Gets the requested number, the warehouse and the services flag, so numbering can
            // differ for warehouses and for service invoices.
            var numberResult = await DocumentNumbers.NextSalesInvoiceAsync(_context, company, request.InvoiceNumber, cancellationToken, request.WarehouseId, productLinesAreServices);
            if (numberResult.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(numberResult.Error);
            }
            invoiceNumber = numberResult.Value;
        }

        // The time part is dropped, so the invoice, stock movements and journal all carry a plain
        // date.
        var invoiceDate = request.InvoiceDate?.Date ?? _dateTime.LocalNow.Date;
        var status = request.SaveAsDraft ? DocumentStatus.Draft : DocumentStatus.Posted;
        var invoice = new SalesInvoice(company.Id, invoiceNumber, customer.Id, customer.Name,
            invoiceDate, status, _deviceService.DeviceId, userId);
        invoice.SetWarehouse(request.WarehouseId);
        invoice.SetDueDate(request.DueDate, userId);
        SalesInvoicePaymentHelper.ApplyCollectionPreferences(invoice, request.PaymentMode, userId);

        // lineNo only rises when a line is added, so with quantities [2, 0, 3] on a draft the
        // lines are numbered 1 and 2, with no gap.
        var lineNo = 1;
        decimal totalCogs = 0;
        // Product lines to issue from stock later, after FBR posting, with the cost chosen while
        // the invoice is built.
        var pendingStock =
            new List<(Guid ProductId, decimal Quantity, decimal CostPrice, DocumentLineInput Line)>();

        foreach (var line in request.Lines)
        {
            // On a draft, a line with zero or negative quantity is dropped silently; on a posted
            // invoice the whole request fails.
            if (line.Quantity <= 0)
            {
                if (request.SaveAsDraft)
                {
                    continue;
                }

                return Result.Failure<SalesInvoiceDto>("Line quantity must be greater than zero.");
            }

            // Service lines add no stock movement and no cost of goods sold.
            if (line.IsServiceLine)
            {
                var service = await _context.Services.FirstOrDefaultAsync(
                    s => s.Id == line.ServiceId && s.CompanyId == company.Id && !s.IsDeleted,
                    cancellationToken);
                if (service is null)
                {
                    return Result.Failure<SalesInvoiceDto>("Service not found.");
                }

                invoice.AddLine(SalesInvoiceLine.ForService(invoice.Id, lineNo++, service.Id, service.Name,
                    line.Quantity, line.UnitPrice, _deviceService.DeviceId, userId));
                continue;
            }

            var product = await _context.Products.FirstOrDefaultAsync(
                p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted,
                cancellationToken);
            if (product is null)
            {
                return Result.Failure<SalesInvoiceDto>("Product not found.");
            }

            invoice.AddLine(SalesInvoiceExtras.ProductLine(
                invoice.Id, lineNo++, product, line, _deviceService.DeviceId, userId));
            // A draft keeps its product lines but takes no cost and reserves no stock.
            if (request.SaveAsDraft)
            {
                continue;
            }

            // Cost the issue at this warehouse's own running average, not the
            // product-wide CostPrice: sales stock is held per warehouse and
            // revalued per warehouse, and a shared cost priced a second
            // warehouse's sale at whatever an earlier warehouse paid.
            var stock = await _context.ProductStocks.FirstOrDefaultAsync(
                s => s.CompanyId == company.Id && s.ProductId == product.Id
                     && s.WarehouseId == request.WarehouseId && !s.IsDeleted, cancellationToken);
            // Falls back to the product's CostPrice when the warehouse has no stock row; with
            // quantity 3 at an average of 120, totalCogs rises by 360.
            var cost = stock?.AverageCost ?? product.CostPrice;
            pendingStock.Add((product.Id, line.Quantity, cost, line));
            totalCogs += line.Quantity * cost;
        }

        // Runs once every line is on the invoice; each tax and the discount is passed as both a
        // percent and an amount.
        InvoiceTaxCalculator.ApplyToInvoice(
            invoice,
            request.SalesTaxPercent,
            request.FurtherTaxPercent,
            request.FedPercent,
            request.AdvanceTaxPercent,
            request.DiscountPercent,
            request.SalesTaxAmount,
            request.FurtherTaxAmount,
            request.FedPayableAmount,
            request.AdvanceTaxAmount,
            request.DiscountAmount,
            userId);
        SalesInvoiceExtras.Apply(invoice, request.Extras, userId);
        // Company features are passed in, and a non-null string returned is the error.
        var ownChargeError = SalesInvoiceExtras.ApplyOwn(invoice, request.Extras, CompanyOptions.Parse(company.SettingsJson).Features, userId);
        if (ownChargeError is not null)
        {
            return Result.Failure<SalesInvoiceDto>(ownChargeError);
        }

        // Takes the pending charges named by ID onto this invoice; a non-null string returned is
        // the error.
        var pendingTakeError = await PendingCharges.TakeAsync(
            _context, company.Id, invoice, request.Extras?.PendingChargeIds, userId, cancellationToken);
        if (pendingTakeError is not null)
        {
            return Result.Failure<SalesInvoiceDto>(pendingTakeError);
        }

        // Rounding runs after taxes, extras and pending charges, so it acts on the total that
        // includes them.
        invoice.RoundToRupee(
            CompanyOptions.Parse(company.SettingsJson).Invoice.RoundTotalToRupee,
            userId);

        if (!request.SaveAsDraft)
        {
            // A sale already paid at the desk never becomes a receivable, so it is not held to
            // the credit limit either: the limit exists to stop one being made.
            if (!SalesInvoicePaymentHelper.IsPaidOnIssue(request.PaymentMode))
            {
                var options = CompanyOptions.Parse(company.SettingsJson);
                // The check uses the rounded TotalAmount, and applies only when the company turns
                // credit limits on.
                if (options.Features.EnforceCreditLimits
                    && !customer.HasAvailableCredit(invoice.TotalAmount))
                {
                    return Result.Failure<SalesInvoiceDto>(
                        $"Credit limit exceeded. Limit: {customer.CreditLimit:N2}, Outstanding: {customer.OutstandingBalance:N2}, Invoice: {invoice.TotalAmount:N2}");
                }
            }

            // A first COGS figure from the chosen costs; it may be replaced once the stock
            // movements report what they issued.
            invoice.SetCostOfGoodsSold(totalCogs, userId);
        }

        FbrInvoicePostResult? fbrPostResult = null;

        // The null checks repeat the earlier guard, so here they only narrow the types for the
        // builder.
        if (request.PostToFbr && !request.SaveAsDraft && request.FbrOptions is not null && request.FbrLines is not null)
        {
            var fbrJsonResult = FbrInvoiceBuilder.BuildJson(
                company,
                customer,
                invoiceNumber,
                invoiceDate,
                request.FbrOptions,
                request.FbrLines);
            if (fbrJsonResult.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(fbrJsonResult.Error);
            }

            // A failure here returns before the invoice is added to the context, so nothing of the
            // sale is kept.
            var fbrPost = await _fbrInvoiceService.PostInvoiceAsync(fbrJsonResult.Value, cancellationToken);
            if (fbrPost.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(
                    "Not posted to FBR, so nothing was saved in LORNELOR. " + fbrPost.Error);
            }

            fbrPostResult = fbrPost.Value;
            invoice.SetFbrData(true, fbrJsonResult.Value, userId);
            // Marked FBR-posted with FBR's number now, so the first save keeps it with the invoice
            // even if the books fail later, and the invoice is not sent to FBR again.
            invoice.MarkFbrPosted(userId, fbrPostResult.InvoiceNumber);
        }
        else if (request.PostToFbr)
        {
            invoice.SetFbrData(true, null, userId);
        }

        if (!request.SaveAsDraft)
        {
            // Adds up the IssueCost reported by each movement, to check it against the estimated
            // totalCogs.
            var movedCost = 0m;
            foreach (var (productId, quantity, cost, line) in pendingStock)
            {
                var unitCost = cost;
                // A sale is recorded as a negative quantity at this warehouse, with the invoice as
                // the reference.
                var movement = await _inventory.RecordMovementAsync(
                    company.Id,
                    new StockMovementRequest(
                        productId,
                        request.WarehouseId,
                        StockTransactionType.Sale,
                        -quantity,
                        unitCost,
                        DocumentReferenceType.SalesInvoice,
                        invoice.Id,
                        invoiceNumber,
                        null,
                        BatchNo: line.BatchNo,
                        ExpiryDate: null,
                        Serials: line.SerialList,
                        Date: invoiceDate),
                    userId,
                    cancellationToken);
                movedCost += movement.IssueCost;
            }

            // What the issue rows carry is what the books must say:
            // CostOfGoodsSold feeds gross profit.
            if (pendingStock.Count > 0 && Math.Abs(movedCost - totalCogs) >= 0.005m)
            {
                totalCogs = Math.Round(movedCost, 2);
                invoice.SetCostOfGoodsSold(totalCogs, userId);
            }

        }

        // The invoice enters the context only here, after all checks, FBR posting and stock
        // movements.
        _context.SalesInvoices.Add(invoice);
        // Creates or updates the recurring schedule in the same unit of work as the invoice.
        await RecurringInvoiceScheduleUpsert.ApplyAsync(
            _context,
            company.Id,
            invoice.Id,
            customer.Id,
            request.WarehouseId,
            invoiceDate,
            request.DueDate,
            request.Recurring,
            _deviceService.DeviceId,
            userId,
            cancellationToken);

        // First save; a draft ends here with its own message and no collection or journal.
        await _context.SaveChangesAsync(userId, cancellationToken);
        if (request.SaveAsDraft)
        {
            return Result.Success(SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date, "Invoice saved as draft."));
        }

        // Collection and collector attribution apply only to a saved, posted invoice, and the
        // second save keeps them.
        SalesInvoicePaymentHelper.ApplyConfirmedCollection(invoice, customer, userId);
        CollectorLiabilityHelper.ApplyInvoiceCollectorAttribution(
            invoice, _currentUser.UserId, _currentUser.CurrentRole, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);
        // Default accounts are made sure of before journal lines refer to account codes.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        // The first line is the collection or receivable side, chosen by the payment helper from
        // the invoice and the user's role.
        var journalLines = new List<JournalLineRequest>
        {
            SalesInvoicePaymentHelper.CreateCollectionOrReceivableLine(
                invoice,
                _currentUser.CurrentRole)
        };

        // Revenue is the subtotal less the discount, split across item accounts; with a subtotal
        // of 1000 and a discount of 50, 950 is spread.
        var merchandiseValue = invoice.SubTotal - invoice.DiscountAmount;
        journalLines.AddRange(await ItemAccounts.RevenueLinesAsync(
            _context, company.Id, invoice.Lines, merchandiseValue, cancellationToken));

        // Each tax gets its own line only when positive, so zero taxes add nothing to the entry.
        if (invoice.TaxAmount > 0)
        {
            journalLines.Add(new JournalLineRequest(
                "2102001", 0, invoice.TaxAmount));
        }

        if (invoice.FurtherTaxAmount > 0)
        {
            journalLines.Add(new JournalLineRequest(
                "2102002", 0, invoice.FurtherTaxAmount));
        }

        if (invoice.FedPayableAmount > 0)
        {
            journalLines.Add(new JournalLineRequest(
                "2102003", 0, invoice.FedPayableAmount));
        }

        if (invoice.AdvanceTaxAmount > 0)
        {
            journalLines.Add(new JournalLineRequest(
                "2102004", 0, invoice.AdvanceTaxAmount));
        }

        // The delivery account is looked up per company, not fixed by a code here.
        if (invoice.DeliveryCharges > 0)
        {
            var deliveryAccount = await SalesInvoiceExtras.DeliveryAccountAsync(_context, company.Id, cancellationToken);
            journalLines.Add(new JournalLineRequest(deliveryAccount, 0, invoice.DeliveryCharges));
        }

        journalLines.AddRange(SalesInvoiceExtras.ChargeLines(invoice));

        // Null when rounding changed nothing, so no round-off line is added.
        var roundOff = SalesInvoiceExtras.RoundOffLine(invoice);
        if (roundOff is not null)
        {
            journalLines.Add(roundOff);
        }

        // The cost pair is two equal lines on opposite sides, so it balances itself; a
        // services-only invoice has zero cost and skips it.
        if (totalCogs > 0)
        {
            journalLines.Add(new JournalLineRequest("5101005", totalCogs, 0));
            journalLines.Add(new JournalLineRequest("1104001", 0, totalCogs));
        }

        // The entry is posted after the second save, and its ID is linked back to the invoice.
        var journalId = await _accounting.PostJournalEntryAsync(
            company.Id,
            invoiceDate,
            JournalEntryType.SalesInvoice,
            $"Sales invoice {invoiceNumber}",
            journalLines,
            DocumentReferenceType.SalesInvoice,
            invoice.Id,
            invoiceNumber,
            userId,
            cancellationToken);

        invoice.SetJournalEntry(journalId, userId);
        // The journal link is kept by this third save.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Only a real FBR post sets fbrPostResult, so this message carries FBR's invoice number.
        if (fbrPostResult is not null)
        {
            return Result.Success(SalesInvoiceDtoMapper.ToDto(
                invoice,
                _dateTime.LocalNow.Date,
                $"Invoice created and posted to FBR. FBR invoice {fbrPostResult.InvoiceNumber}."));
        }

        // A posted invoice not sent to FBR returns the mapper's default message.
        return Result.Success(SalesInvoiceDtoMapper.ToDto(invoice, _dateTime.LocalNow.Date));
    }

    /// <summary>
    /// Names of the products whose lines carry a display unit but no positive
    /// display quantity that FBR's units of measure would accept.
    /// </summary>
    private async Task<List<string>> FbrQuantityMissingAsync(IReadOnlyList<DocumentLineInput> lines, CancellationToken ct)
    {
        // A candidate line has a display unit, a product ID, and a display quantity that is null,
        // zero or negative.
        var relevant = lines.Where(l =>
            !string.IsNullOrWhiteSpace(l.DisplayUnit) && l.DisplayQuantity is not > 0m
            && l.ProductId != Guid.Empty).ToList();
        if (relevant.Count == 0)
        {
            return new List<string>();
        }

        var ids = relevant.Select(l => l.ProductId).Distinct().ToList();
        // One query loads name and unit of measure for every candidate product, keyed by ID.
        var products = await _context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.UnitOfMeasure })
            .ToDictionaryAsync(p => p.Id, p => p, ct);

        // The line's own unit of measure wins over the product's; lines whose product isn't found
        // are dropped, and each name appears once.
        return relevant
            .Where(l => products.TryGetValue(l.ProductId, out var p)
                && FbrUnitsOfMeasure.FbrQuantityMissing(l.DisplayUnit, l.DisplayQuantity, l.UnitOfMeasure ?? p.UnitOfMeasure))
            .Select(l => products[l.ProductId].Name)
            .Distinct()
            .ToList();
    }
}
