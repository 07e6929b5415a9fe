/*
 * Runs approval, blocking and mistake checks before a set of MediatR requests reach their
 * handlers, and returns a failure response instead of calling the handler when a check stops the
 * save. Handle picks the request type, loads the company's options once, and passes them to the
 * check methods for that document. Every check goes through Apply, which turns the configured
 * level into either a stop message or a confirmation prompt. Checks run in a fixed order and the
 * first message ends the run. Point-of-sale sales and manual journals get only the approval check.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Pos;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The checks that run when a sale, a purchase bill, a goods receipt or a voucher is kept, as a
/// pipeline behaviour, so every path that sends one of those requests gets them.
/// </summary>
/// <remarks>
/// First, when the company approves new items and accounts, a document that uses one still
/// waiting for approval is stopped. Then come the ENTRY CHECKS - a blocked customer, supplier
/// or item - and the MISTAKE CHECKS - a rate below the minimum sale price or above the retail
/// price, an overdue customer, a big cash sale, a sale with no NTN, a date in the future, a zero
/// rate, a retail price (MRP) far from the rate, tax more than the sale, selling below cost, a
/// repeated supplier bill number and a repeated cheque.
///
/// The level on the settings decides what happens. A check set to stop blocks everyone but an
/// administrator; otherwise the user is shown it and can save it anyway. A sale kept as a draft
/// is left out.
/// </remarks>
public sealed class DailyChecksBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService user;
    private readonly IDateTimeProvider clock;
    /// <summary>
    /// Optional; when it isn't supplied, a check that would only warn is passed silently and the
    /// save goes ahead.
    /// </summary>
    private readonly IUserConfirmation? confirmation;

    /// <summary>
    /// The MRP can sit above the actual rate - it's what's printed on the box - but it
    /// can't sit more than 3 times beyond it.
    /// </summary>
    public const decimal MrpRateRatio = 3m;

    public DailyChecksBehavior(IApplicationDbContext db, ICurrentUserService user, IDateTimeProvider clock,
        IUserConfirmation? confirmation = null)
    {
        this.db = db;
        this.user = user;
        this.clock = clock;
        this.confirmation = confirmation;
    }

    /// <summary>
    /// Returns a failure without calling next only when a check produced a message and the failure
    /// built from it is a TResponse; every other path ends in next().
    /// </summary>
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // Checks are skipped while VoucherApprovals.IsApproving is set or when no company id can
        // be read from the tenant scope.
        if (request is CreateFullSalesInvoiceCommand or UpdateFullSalesInvoiceDraftCommand or CreatePurchaseInvoiceCommand
                or CreateGrnCommand or SaveVoucherCommand or ProcessPosSaleCommand or CreateManualJournalCommand
            && !VoucherApprovals.IsApproving
            && TenantScope.TryGetCompanyId(out var companyId))
        {
            var options = await CompanyOptions.LoadAsync(db, companyId, ct);
            var f = options.Features;

            // When new items and accounts need no approval, stop stays null and the other checks
            // run; an item or account still awaiting approval skips all the later checks.
            var stop = f.ApproveNewMasters ? await AwaitingAsync(companyId, request, ct) : null;
            if (stop is null)
            {
                // The pattern only matches a sale that isn't a draft, so a draft falls through
                // every branch and is saved unchecked.
                if (request is CreateFullSalesInvoiceCommand { SaveAsDraft: false } create)
                {
                    // The total is the lines plus sales, further, FED and advance tax, less the
                    // discount: for example 1,000 + 170 + 0 + 0 + 5 - 50 = 1,125. The tax passed
                    // to the line checks leaves out advance tax. The line checks run only when
                    // SaleAsync returns null.
                    stop = await SaleAsync(companyId, f, create.CustomerId, create.Lines, create.InvoiceDate,
                                           create.PaymentMode, LinesTotal(create.Lines) + create.SalesTaxAmount
                                                               + create.FurtherTaxAmount + create.FedPayableAmount + create.AdvanceTaxAmount
                                                               - create.DiscountAmount, ct)
                            ?? await InvoiceMistakesAsync(companyId, f, create.WarehouseId, create.Lines, create.InvoiceDate ?? clock.LocalNow.Date,
                                create.SalesTaxAmount + create.FurtherTaxAmount + create.FedPayableAmount, ct);
                }
                else if (request is UpdateFullSalesInvoiceDraftCommand { SaveAsDraft: false } edit)
                {
                    // A draft edit passes no date, so the cash-sale check uses today's date.
                    stop = await SaleAsync(companyId, f, edit.CustomerId, edit.Lines, null,
                                           edit.PaymentMode, LinesTotal(edit.Lines) + edit.SalesTaxAmount
                                                             + edit.FurtherTaxAmount + edit.FedPayableAmount + edit.AdvanceTaxAmount
                                                             - edit.DiscountAmount, ct)
                        ?? await ((Func<Task<string?>>)(async () =>
                        {
                            var invoiceDate = await db.SalesInvoices.AsNoTracking()
                                .Where(i => i.Id == edit.InvoiceId).Select(i => (DateTime?)i.InvoiceDate).FirstOrDefaultAsync(ct);
                            return await InvoiceMistakesAsync(companyId, f, edit.WarehouseId, edit.Lines, invoiceDate ?? clock.LocalNow.Date,
                                edit.SalesTaxAmount + edit.FurtherTaxAmount + edit.FedPayableAmount, ct);
                        }))();
                }
                else if (request is CreatePurchaseInvoiceCommand bill)
                {
                    stop = await BillAsync(companyId, f, bill, ct);
                }
                else if (request is CreateGrnCommand grn)
                {
                    // A goods receipt gets only the blocked supplier and item checks, and only
                    // when blocking is on.
                    stop = f.Blocking ? await BlockedAsync(companyId, null, grn.SupplierId, grn.Lines, ct) : null;
                }
                else if (request is SaveVoucherCommand voucher)
                {
                    stop = await VoucherAsync(companyId, f, voucher, ct);
                }
            }

            // The message is never returned directly; it must be turned into a failure response of
            // the pipeline's own type, otherwise the request continues to next().
            if (stop is not null && ShopPlanBehavior<TRequest, TResponse>.Failure(stop) is TResponse failure)
            {
                return failure;
            }
        }

        return await next();
    }

    /// <summary>
    /// The sale total in Handle and the tax-over-sale check both use this line total.
    /// </summary>
    private static decimal LinesTotal(IReadOnlyList<DocumentLineInput> lines) => ApprovalDocuments.LinesTotal(lines);

    /// <summary>Whichever thing in the request is still being held for approval - a product or an account - and its name.</summary>
    private async Task<string?> AwaitingAsync(Guid companyId, TRequest request, CancellationToken ct)
    {
        // A sales draft yields null lines here and then matches neither account branch, so it is
        // never held for approval.
        var lines = request switch
        {
            CreateFullSalesInvoiceCommand { SaveAsDraft: false } c => c.Lines,
            UpdateFullSalesInvoiceDraftCommand { SaveAsDraft: false } c => c.Lines,
            CreatePurchaseInvoiceCommand c => c.Lines,
            CreateGrnCommand c => c.Lines,
            ProcessPosSaleCommand c => c.Lines,
            _ => null
        };
        if (lines is not null)
        {
            // Lines with an empty product id are dropped, and duplicates go into the query only
            // once.
            var ids = lines.Select(l => l.ProductId).Distinct().Where(id => id != Guid.Empty).ToList();
            // Only the first pending product found is named, even when several are pending.
            return await db.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId && ids.Contains(p.Id) && p.AwaitingApproval)
                .Select(p => p.Name).FirstOrDefaultAsync(ct) is { } pending
                ? pending + " is new and waiting for approval, so it can't be used yet. Ask an administrator or manager to approve it in Vouchers › Approvals."
                : null;
        }

        // The query is only composed here; it runs in whichever branch below uses it, already
        // limited to this company's pending accounts.
        var accounts = db.ChartOfAccounts.AsNoTracking().Where(a => a.CompanyId == companyId && a.AwaitingApproval);
        string? pendingAccount = null;
        if (request is SaveVoucherCommand voucher)
        {
            // Journal lines, splits, the cash/bank account and the party are gathered together, so
            // a pending account in any of them stops the voucher.
            var accountIds = (voucher.JournalLines?.Select(l => l.AccountId) ?? [])
                .Concat(voucher.Splits?.Select(s => s.AccountId) ?? []).ToList();
            if (voucher.CashBankAccountId is { } cashBank) accountIds.Add(cashBank);
            // The party id is treated as an account only when the party is the general ledger.
            if (voucher.Party == VoucherParty.GeneralLedger && voucher.PartyId is { } dimension) accountIds.Add(dimension);
            pendingAccount = await accounts.Where(a => accountIds.Contains(a.Id)).Select(a => a.Name).FirstOrDefaultAsync(ct);
        }
        else if (request is CreateManualJournalCommand journal)
        {
            // Manual journal lines name accounts by code, so these are matched on Code rather than
            // Id.
            var codes = journal.Lines.Select(l => l.AccountCode).ToList();
            pendingAccount = await accounts.Where(a => codes.Contains(a.Code)).Select(a => a.Name).FirstOrDefaultAsync(ct);
        }

        return pendingAccount is null
            ? null
            : pendingAccount + " is a new account waiting for approval, so nothing can be entered to it yet. Ask an administrator or manager to approve it in Vouchers › Approvals.";
    }

    /// <summary>
    /// Returns the message only for a stop level and a user who isn't an administrator. Every other
    /// level except None asks for confirmation and returns null, so the save continues.
    /// </summary>
    private string? Apply(CheckLevel level, string kind, string title, string message)
    {
        if (level == CheckLevel.None)
        {
            return null;
        }

        if (level == CheckLevel.Stop && user.CurrentRole != UserRole.Administrator)
        {
            return message;
        }

        // The prompt's answer isn't read here; the method returns null whether or not the user is
        // asked.
        confirmation?.Ask(kind, title,
        message + "\n\nDo you want to save it anyway?");
        return null;
    }

    // ---- a sale's own set of checks, shared by an invoice and a draft ----

    private async Task<string?> SaleAsync(Guid companyId, FeatureOptions f, Guid customerId,
        IReadOnlyList<DocumentLineInput> lines, DateTime? date, InvoicePaymentMode? mode, decimal total, CancellationToken ct)
    {
        // Blocking is checked before any price or credit check, so a blocked customer or item is
        // reported first.
        if (f.Blocking && await BlockedAsync(companyId, customerId, null, lines, ct) is { } blocked)
        {
            return blocked;
        }

        // Product prices are loaded only when at least one of the two price checks is on.
        if (f.BelowMinimumPrice != CheckLevel.None || f.AboveRetailPrice != CheckLevel.None)
        {
            var ids = lines.Select(l => l.ProductId).Distinct().Where(id => id != Guid.Empty).ToList();
            var prices = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.Name, p.MinSalePrice, p.RetailPrice }).ToDictionaryAsync(p => p.Id, ct);
            foreach (var line in lines)
            {
                // A line whose product isn't found is skipped by both price checks.
                if (!prices.TryGetValue(line.ProductId, out var price))
                {
                    continue;
                }

                // A minimum of 0 means no minimum. Each line is tested for the minimum before the
                // retail price, and the first line that produces a message ends the check.
                if (price.MinSalePrice > 0 && line.UnitPrice < price.MinSalePrice
                    && Apply(f.BelowMinimumPrice, "check-min-price", "Below the minimum sale price",
                        $"{price.Name} is priced at {line.UnitPrice:N2}, below its minimum sale price of {price.MinSalePrice:N2}.") is { } min)
                {
                    return min;
                }

                // A retail price of 0 means no upper limit for that item.
                if (price.RetailPrice > 0 && line.UnitPrice > price.RetailPrice
                    && Apply(f.AboveRetailPrice, "check-retail-price", "Above the retail price",
                        $"{price.Name} is priced at {line.UnitPrice:N2}, above its retail price (MRP) of {price.RetailPrice:N2}.") is { } above)
                {
                    return above;
                }
            }
        }

        var today = clock.LocalNow.Date;
        if (f.OverdueCustomer != CheckLevel.None)
        {
            // A customer on distribution can have their own credit terms - the period given
            // on the customer's card - over the invoice's terms.
            var creditDays = f.Distribution && f.DistCreditDays
                ? await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
                    .Select(c => c.CreditDays).FirstOrDefaultAsync(ct)
                : 0;
            // With 30 credit days, an unpaid posted invoice dated more than 30 days before today
            // counts as overdue even without a due date. With 0 credit days only a passed due date
            // counts.
            var creditFrom = today.AddDays(-creditDays);
            // The balance of each posted, undeleted invoice that is still owed is collected, and
            // the message shows the count and the total owed.
            var overdueAmounts = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.CustomerId == customerId && !i.IsDeleted
                            && i.Status == DocumentStatus.Posted
                            && ((i.DueDate != null && i.DueDate < today) || (creditDays > 0 && i.InvoiceDate < creditFrom))
                            && i.TotalAmount > i.PaidAmount)
                .Select(i => i.TotalAmount - i.PaidAmount).ToListAsync(ct);
            if (overdueAmounts.Count > 0
                && Apply(f.OverdueCustomer, "check-overdue", "Overdue bills",
                    $"This customer has {overdueAmounts.Count} overdue invoice(s), {overdueAmounts.Sum():N2} in all.") is { } overdue)
            {
                return overdue;
            }
        }

        // Runs only for a cash sale with a positive daily limit.
        if (f.LargeCashSale != CheckLevel.None && f.CashSaleLimit > 0 && mode == InvoicePaymentMode.Cash)
        {
            // With no date given, the day checked is today.
            var day = (date ?? today).Date;
            var next = day.AddDays(1);
            var cashToday = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.CustomerId == customerId && !i.IsDeleted
                            && i.Status == DocumentStatus.Posted && i.PaymentMode == InvoicePaymentMode.Cash
                            && i.InvoiceDate >= day && i.InvoiceDate < next).Select(i => i.TotalAmount).ToListAsync(ct);
            // Earlier posted cash sales to the same customer that day are added to this sale: with
            // a limit of 100,000, 60,000 already sold and a new sale of 50,000, the total of
            // 110,000 is over the limit.
            if (cashToday.Sum() + total > f.CashSaleLimit
                && Apply(f.LargeCashSale, "check-cash", "Large cash sale",
                    $"Cash sales to this customer on {day:dd MMM yyyy} come to {cashToday.Sum() + total:N2}, over the limit of {f.CashSaleLimit:N2}.") is { } cash)
            {
                return cash;
            }
        }

        // The total is compared first, so the customer's NTN or CNIC is read only for a sale over
        // the limit.
        if (f.NoNtnSale != CheckLevel.None && f.NoNtnLimit > 0 && total > f.NoNtnLimit)
        {
            var ntn = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
                .Select(c => c.NTNCNIC).FirstOrDefaultAsync(ct);
            if (string.IsNullOrWhiteSpace(ntn)
                && Apply(f.NoNtnSale, "check-ntn", "No NTN",
                    $"This sale of {total:N2} is over {f.NoNtnLimit:N2} and the customer has no NTN or CNIC.") is { } no)
            {
                return no;
            }
        }

        return null;
    }

    // ---- the checks that are about the lines themselves - rate and price ----

    private async Task<string?> InvoiceMistakesAsync(Guid companyId, FeatureOptions f, Guid warehouseId,
        IReadOnlyList<DocumentLineInput> lines, DateTime date, decimal tax, CancellationToken ct)
    {
        // Returns early when all five checks are off, which avoids the product and stock queries
        // below.
        if (f.ZeroRate == CheckLevel.None && f.MrpFarFromRate == CheckLevel.None && f.TaxOverSale == CheckLevel.None
            && f.FutureDate == CheckLevel.None && f.BelowCost == CheckLevel.None)
        {
            return null;
        }

        // A future date is checked for every call, but with the level at None Apply returns null
        // and the run carries on.
        if (date.Date > clock.LocalNow.Date
            && Apply(f.FutureDate, "check-future-date", "Dated in the future",
                $"This invoice is dated {date:dd MMM yyyy}, after today ({clock.LocalNow.Date:dd MMM yyyy}). FBR doesn't accept invoices dated in the future.") is { } future)
        {
            return future;
        }

        // Service lines are left out, so items holds goods only and below-cost is never tested on
        // a service.
        var ids = lines.Where(l => !l.IsServiceLine).Select(l => l.ProductId).Distinct().Where(id => id != Guid.Empty).ToList();
        var items = await db.Products.AsNoTracking().Where(p => p.CompanyId == companyId && ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.CostPrice }).ToDictionaryAsync(p => p.Id, ct);

        // Used only to build messages; a service line or a product not found is named "A service
        // line".
        string Name(DocumentLineInput line) => line.IsServiceLine
                                         || !items.TryGetValue(line.ProductId, out var product)
            ? "A service line" : product.Name;

        // Only the first line with a positive quantity and a rate of zero or less is reported;
        // lines with no quantity are ignored.
        if (lines.FirstOrDefault(l => l.Quantity > 0 && l.UnitPrice <= 0) is { } zero
            && Apply(f.ZeroRate, "check-zero-rate", "Line with no rate", $"{Name(zero)} has a rate of 0.00.") is { } none)
        {
            return none;
        }

        if (f.MrpFarFromRate != CheckLevel.None)
        {
            // Lines without a positive MRP or rate are skipped.
            foreach (var line in lines.Where(l => l.RetailPrice is > 0 && l.UnitPrice > 0))
            {
                var mrp = line.RetailPrice!.Value;
                // The MRP must lie between the rate and three times the rate: at a rate of 100, an
                // MRP of 250 passes, while 90 or 350 is reported.
                if (mrp >= line.UnitPrice && mrp <= line.UnitPrice * MrpRateRatio)
                {
                    continue;
                }

                // The message says which side the MRP is on; only the too-high case adds the note
                // about goods taxed on the MRP.
                var way = mrp < line.UnitPrice
                    ? $"{Name(line)}: the retail price (MRP) of {mrp:N2} is below the sale rate of {line.UnitPrice:N2}."
                    : $"{Name(line)}: the retail price (MRP) of {mrp:N2} is more than {MrpRateRatio:0} times the sale rate of {line.UnitPrice:N2}. "
                        + "Sales tax on 3rd Schedule goods is worked out on the MRP, so check it is the MRP of one unit.";

                if (Apply(f.MrpFarFromRate, "check-mrp", "Retail price (MRP) far from the rate", way) is { } far)
                {
                    return far;
                }
            }
        }

        var total = LinesTotal(lines);
        // The total must be positive, so an invoice whose lines total zero or less is never
        // reported as tax over sale.
        if (total > 0 && tax > total
            && Apply(f.TaxOverSale, "check-tax-over-sale", "Tax more than the sale",
                $"The tax on this invoice ({tax:N2}) is more than the sale itself ({total:N2}). Check the retail price (MRP), the rates and the tax percent.") is { } over)
        {
            return over;
        }

        // When every line is a service or has no product, nothing can be compared with cost and
        // the stock query is skipped.
        if (f.BelowCost == CheckLevel.None || ids.Count == 0)
        {
            return null;
        }

        var wanted = ids;
        var stock = await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.WarehouseId == warehouseId && wanted.Contains(s.ProductId) && !s.IsDeleted)
            .Select(s => new { s.ProductId, s.AverageCost }).ToListAsync(ct);
        // Several stock rows for one product can share a warehouse, so the check uses the highest average cost.
        var stockByProduct = stock.GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Max(s => s.AverageCost));
        // A user who can't see costs gets the same warning, just without the cost.
        var hideCosts = user.Limits?.HideCosts ?? false;
        // The positive quantity needed by the per-unit discount below is assured by this filter.
        foreach (var line in lines.Where(l => l.IsServiceLine != true && l.Quantity > 0 && l.UnitPrice > 0))
        {
            if (!items.TryGetValue(line.ProductId, out var product))
            {
                continue;
            }

            // A positive average cost in the sale's warehouse is used first; otherwise the item's
            // own cost price is used.
            var cost = stockByProduct.TryGetValue(line.ProductId, out var warehouseCost) && warehouseCost > 0
                ? warehouseCost : product.CostPrice;
            // The discount is spread over the units: a rate of 100 with a discount of 50 on 10
            // units charges 95, which is below a cost of 98.
            var charge = line.UnitPrice - line.DiscountAmount / line.Quantity;
            // A cost of 0 means no cost is known, and the line passes.
            if (cost > 0 && charge < cost
                && Apply(f.BelowCost, "check-below-cost", "Below cost",
                    hideCosts ? $"{product.Name} is priced at {charge:N2}, below its cost."
                              : $"{product.Name} is priced at {charge:N2}, below its cost of {cost:N2}.") is { } low)
            {
                return low;
            }
        }

        return null;
    }

    private async Task<string?> BillAsync(Guid companyId, FeatureOptions f, CreatePurchaseInvoiceCommand bill, CancellationToken ct)
    {
        // A blocked supplier or item is reported before the bill number is looked at.
        if (f.Blocking && await BlockedAsync(companyId, null, bill.SupplierId, bill.Lines, ct) is { } blocked)
        {
            return blocked;
        }

        // With no bill number there is nothing to compare, so the check passes.
        if (f.DuplicateSupplierBill == CheckLevel.None || string.IsNullOrWhiteSpace(bill.SupplierBillNumber))
        {
            return null;
        }

        // The trimmed number is compared exactly with the stored number.
        var number = bill.SupplierBillNumber.Trim();
        // Only this supplier's undeleted bills that aren't cancelled count, and the first match's
        // document number is shown.
        var existing = await db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.SupplierId == bill.SupplierId && !i.IsDeleted
                        && i.Status != Domain.Enums.DocumentStatus.Cancelled && i.SupplierBillNumber == number)
            .Select(i => i.DocumentNumber).FirstOrDefaultAsync(ct);
        return existing is not null && Apply(f.DuplicateSupplierBill, "check-bill", "Bill number already entered",
            $"This supplier's bill {number} is already entered on {existing}.") is { } dup ? dup : null;
    }

    private async Task<string?> VoucherAsync(Guid companyId, FeatureOptions f, SaveVoucherCommand voucher, CancellationToken ct)
    {
        // Runs only for a cheque payment with a reference.
        if (f.DuplicateCheque == CheckLevel.None || voucher.PaymentMethod != Domain.Enums.VoucherPaymentMethod.Cheque
            || string.IsNullOrWhiteSpace(voucher.Reference))
        {
            return null;
        }

        var number = voucher.Reference.Trim();
        // Undeleted, uncancelled cheque vouchers of the same kind and cash/bank account are
        // compared; excluding the voucher's own id stops a re-saved voucher from matching itself.
        var existing = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Kind == voucher.Kind && !v.IsDeleted && !v.IsCancelled
                        && v.Id != voucher.VoucherId && v.PaymentMethod == Domain.Enums.VoucherPaymentMethod.Cheque
                        && v.CashBankAccountId == voucher.CashBankAccountId && v.Reference == number)
            .Select(v => v.VoucherNumber).FirstOrDefaultAsync(ct);
        // Apply is reached only when a match is found, and its result decides the outcome.
        return existing is not null && Apply(f.DuplicateCheque, "check-cheque", "Cheque number already used",
            $"Cheque {number} is already on {existing}.") is { } dup ? dup : null;
    }

    // ---- a blocked customer, supplier or item ----

    private async Task<string?> BlockedAsync(Guid companyId, Guid? customerId, Guid? supplierId,
        IReadOnlyList<DocumentLineInput> lines, CancellationToken ct)
    {
        // Customer, supplier and items are checked in that order, and the first blocked one found
        // is the only one named.
        if (customerId is { } customer
            && await db.Customers.AsNoTracking().Where(c => c.Id == customer && c.IsBlocked)
                .Select(c => c.Name).FirstOrDefaultAsync(ct) is { } bad)
        {
            return bad + " is blocked, so nothing new can be entered for them. Unblock them on Customers first.";
        }

        if (supplierId is { } supplier
            && await db.Suppliers.AsNoTracking().Where(s => s.Id == supplier && s.IsBlocked)
                .Select(s => s.Name).FirstOrDefaultAsync(ct) is { } badSupplier)
        {
            return badSupplier + " is blocked, so nothing new can be entered for them. Unblock them on Suppliers first.";
        }

        // Lines with an empty product id are dropped before the blocked item query, and only the
        // first blocked item is named.
        var ids = lines.Select(l => l.ProductId).Distinct().Where(id => id != Guid.Empty).ToList();
        return await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && ids.Contains(p.Id) && p.IsBlocked)
            .Select(p => p.Name).FirstOrDefaultAsync(ct) is { } item
            ? item + " is blocked, so it can't go on new entries. Unblock it on Items first."
            : null;
    }
}
