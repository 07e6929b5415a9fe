/*
 * Validates a cash receipt or cash payment request and turns it into a posting Plan, or returns a
 * user-facing error and a null plan. PrepareCashVoucherAsync checks the cash/bank account, fixes
 * the party, resolves split lines or the single counter-account, customer or supplier, and works
 * out the amount. It then checks withholding, sales tax withheld, discount and sales tax against
 * that amount and, when asked, against an expense claim's open balance. Transaction-mode vouchers
 * hand allocation checks to the invoice or bill helpers below.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

internal sealed partial class VoucherPosting
{
    private async Task<(Plan? Plan, string? Error)> PrepareCashVoucherAsync(Guid companyId, bool isReceipt, SaveVoucherCommand request, DateTime date, IReadOnlyDictionary<Guid, decimal> alreadyApplied, CancellationToken cancellationToken)
    {
        // Nothing else is checked until a cash/bank account is given, so this error always comes
        // first.
        if (request.CashBankAccountId is not { } cashBankId)
        {
            return (null, isReceipt ? "Choose the cash or bank account the money came into." : "Choose the cash or bank account the money was paid from.");
        }

        // Only accounts in the eligible list are accepted; an id that exists but is not eligible
        // gets the same message as an unknown one.
        var eligible = await BankAccounts.GetEligibleAsync(_context, companyId, cancellationToken);
        var cashBank = eligible.FirstOrDefault(a => a.Id == cashBankId);
        if (cashBank is null)
        {
            return (null, "Choose a cash or bank account.");
        }

        // In Transaction mode the party follows the direction (receipts from customers, payments
        // to suppliers) and request.Party is ignored.
        var party = request.Mode == VoucherMode.Transaction
            ? (isReceipt ? VoucherParty.Customer : VoucherParty.Supplier)
            : request.Party;

        if (!Enum.IsDefined(request.PaymentMethod))
        {
            return (null, "Choose how the money was paid.");
        }

        // Split lines apply only to a General (or recurring) voucher against other accounts. In that
        // case partyId is taken from the first non-zero split line's account, so a split with every
        // amount zero fails the party check below.
        var split = party == VoucherParty.OtherAccount && request.Mode is VoucherMode.General or VoucherMode.Recurring && request.Splits is { Count: > 0 };
        var partyId = split ? request.Splits!.FirstOrDefault(s => s.Amount != decimal.Zero)?.AccountId : request.PartyId;
        if (party is null || partyId is not { } pid || pid == Guid.Empty)
        {
            return (null, isReceipt ? "Choose who the money was received from." : "Choose who the money was paid to.");
        }

        // Refunds are decided by IsRefund from the voucher kind and party; they cannot be set
        // against invoices or bills, and the tax and discount check further down rejects any
        // extras on them.
        var refund = IsRefund(isReceipt ? VoucherKind.CashReceipt : VoucherKind.CashPayment, party);
        if (refund && request.Mode == VoucherMode.Transaction)
        {
            return (null, isReceipt ? "A refund from a supplier isn't set against bills." : "A refund to a customer isn't set against invoices.");
        }

        ChartOfAccount? otherAccount = null;
        var splits = new List<PlannedSplit>();
        string partyName;
        if (split)
        {
            foreach (var item in request.Splits!.Where(s => s.Amount != decimal.Zero))
            {
                // Each line is rounded to two places on its own, so the voucher total is the sum
                // of rounded lines.
                var amount0 = Math.Round(item.Amount, 2);
                if (amount0 < 0)
                {
                    return (null, "Line amounts can't be negative.");
                }
                var (line, err) = await ResolvePostableAsync(companyId, item.AccountId, cancellationToken);
                if (line is null)
                {
                    return (null, err);
                }
                // A split line posting to the same cash/bank account would debit and credit one
                // account, so it is refused here just as the single-account case refuses it below.
                if (line.Id == cashBank.Id)
                {
                    return (null, "A line can't use the same cash/bank account the money " + (isReceipt ? "came into." : "was paid from."));
                }
                splits.Add(new PlannedSplit(line, amount0, item.Narration, item.CostCentreId));
            }
            if (splits.Count == 0)
            {
                return (null, "Add at least one account line with an amount.");
            }
            otherAccount = splits[0].Account;
            // A typed payee name wins; otherwise one line gives "code name" and several give, for
            // example, "Rent and 2 more" for three lines whose first account is Rent.
            partyName = !string.IsNullOrWhiteSpace(request.PayeeName)
                ? request.PayeeName!.Trim()
                : splits.Count == 1 ? $"{otherAccount.Code} {otherAccount.Name}" : $"{otherAccount.Name} and {splits.Count - 1} more";
        }
        else
        {
            // party cannot be null here because the check above returned early.
            switch (party)
            {
                case VoucherParty.OtherAccount:
                {
                    var (line, err) = await ResolvePostableAsync(companyId, partyId.Value, cancellationToken);
                    if (line is null)
                    {
                        return (null, err);
                    }
                    if (line.Id == cashBank.Id)
                    {
                        return (null, "The other account can't be the same cash/bank account.");
                    }
                    otherAccount = line;
                    partyName = $"{line.Code} {line.Name}";
                    break;
                }
                case VoucherParty.Customer:
                {
                    // The lookup is scoped to this company and skips deleted customers, so an id
                    // from another company reads as not found.
                    var customerLabel = await _context.Customers.AsNoTracking()
                        .Where(c => c.Id == partyId.Value && c.CompanyId == companyId && !c.IsDeleted)
                        .Select(c => c.Name)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (customerLabel is null)
                    {
                        return (null, "Customer not found.");
                    }
                    partyName = customerLabel;
                    break;
                }
                // Any party value that is neither OtherAccount nor Customer is looked up as a
                // supplier.
                default:
                {
                    var supplierLabel = await _context.Suppliers.AsNoTracking()
                        .Where(s => s.Id == partyId.Value && s.CompanyId == companyId && !s.IsDeleted)
                        .Select(s => s.Name)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (supplierLabel is null)
                    {
                        return (null, "Supplier not found.");
                    }
                    partyName = supplierLabel;
                    break;
                }
            }
        }

        // Allocations stay empty and unapplied stays zero outside Transaction mode.
        IReadOnlyList<PlannedAllocation> allocations = Array.Empty<PlannedAllocation>();
        decimal unapplied = 0m;
        decimal amount;
        if (request.Mode == VoucherMode.Transaction)
        {
            var amount0 = Math.Round(request.Amount, 2);
            if (amount0 < 0)
            {
                return (null, "Amount can't be negative.");
            }
            // A zero amount means "use what is ticked", so allocations may be empty only when a
            // positive amount is given.
            var allowNone = amount0 > 0;
            // The final tuple passes the opening-balance flag and this voucher's id, and
            // alreadyApplied is forwarded unchanged to the invoice or bill helper.
            var (apps, appsError) = isReceipt
                ? await PrepareInvoiceAllocationsAsync(companyId, partyId.Value, partyName, request.Allocations, alreadyApplied, allowNone, cancellationToken, (true, request.VoucherId))
                : await PrepareBillAllocationsAsync(companyId, partyId.Value, partyName, request.Allocations, alreadyApplied, allowNone, cancellationToken, (true, request.VoucherId));
            if (apps is null)
            {
                return (null, appsError);
            }
            allocations = apps;
            var applied = allocations.Sum(a => a.Amount);
            if (amount0 > 0 && applied > amount0)
            {
                return (null, $"The {(isReceipt ? "invoices" : "bills")} ticked add up to {applied:N2}, more than the {amount0:N2} {(isReceipt ? "received" : "paid")}.");
            }
            // With amount 1000 and 700 ticked the voucher is 1000 with 300 unapplied; with amount
            // 0 and 300 plus 200 ticked it becomes 500 with nothing unapplied.
            amount = amount0 > 0 ? amount0 : applied;
            unapplied = amount - applied;
        }
        else if (splits.Count > 0)
        {
            // Every kept split line is positive, so this sum is greater than zero.
            amount = splits.Sum(s => s.Amount);
        }
        else
        {
            // General and recurring vouchers without split lines need a positive amount of their
            // own.
            amount = Math.Round(request.Amount, 2);
            if (amount <= 0)
            {
                return (null, "Amount must be greater than zero.");
            }
        }

        var withholding = Math.Round(request.Withholding, 2);
        if (withholding < 0)
        {
            return (null, "Tax withheld can't be negative.");
        }
        if (refund && (withholding > 0 || request.Discount > 0 || request.SalesTaxWithheld > 0 || request.SalesTax > 0))
        {
            return (null, isReceipt ? "A refund from a supplier takes no tax withheld, sales tax or discount: just the amount received." : "A refund to a customer takes no tax withheld, sales tax or discount: just the amount paid back.");
        }
        if (withholding > 0 && party == VoucherParty.OtherAccount)
        {
            return (null, "Tax withheld applies to a customer or supplier.");
        }
        // Compared before sales tax is added: on an amount of 100, withholding of 100 is refused
        // and 99.99 is allowed.
        if (withholding >= amount && withholding > 0)
        {
            return (null, $"Tax withheld ({withholding:N2}) must be less than the amount ({amount:N2}).");
        }

        var stWithheld = Math.Round(request.SalesTaxWithheld, 2);
        if (stWithheld < 0)
        {
            return (null, "Sales tax withheld can't be negative.");
        }
        // Sales tax withheld is allowed only on a payment to a supplier.
        if (stWithheld > 0 && (isReceipt || party != VoucherParty.Supplier))
        {
            return (null, "Sales tax is withheld on a payment to a supplier.");
        }

        var discount = Math.Round(request.Discount, 2);
        if (discount < 0)
        {
            return (null, "Discount can't be negative.");
        }
        if (discount > 0 && party == VoucherParty.OtherAccount)
        {
            return (null, "A discount at payment applies to a customer or supplier.");
        }
        // The limits build up: withholding, then withholding plus discount, then both plus sales
        // tax withheld must each stay below the amount.
        if (discount > 0 && withholding + discount >= amount)
        {
            return (null, $"The discount and tax ({withholding + discount:N2}) must be less than the amount ({amount:N2}).");
        }
        if (stWithheld > 0 && withholding + discount + stWithheld >= amount)
        {
            return (null, $"The taxes withheld and discount ({withholding + discount + stWithheld:N2}) must be less than the amount ({amount:N2}).");
        }

        // The message names these as Discount Allowed (receipts) and Discount Received (payments);
        // the account must exist only when a discount is given.
        var discountCode = isReceipt ? "6102004" : "4201003";
        if (discount > 0 && !await _context.ChartOfAccounts.AnyAsync(a => a.CompanyId == companyId && a.Code == discountCode && !a.IsDeleted, cancellationToken))
        {
            return (null, $"Account {discountCode} ({(isReceipt ? "Discount Allowed" : "Discount Received")}) isn't in your chart of accounts. Add it first.");
        }

        var salesTax = Math.Round(request.SalesTax, 2);
        if (salesTax < 0)
        {
            return (null, "Sales tax can't be negative.");
        }
        // Sales tax is accepted only on a payment to another account, where withholding and
        // discount are already refused.
        if (salesTax > 0 && (isReceipt || party != VoucherParty.OtherAccount))
        {
            return (null, "Sales tax on a voucher is for bills paid to accounts (a general payment). A supplier's bill carries its own tax.");
        }
        // The plan's amount includes sales tax, so a 1000 payment with 170 sales tax is planned as
        // 1170, and the claim limit below is checked against that total.
        amount += salesTax;

        Guid? settlesId = null;
        if (request.SettlesVoucherId is { } claimId)
        {
            var claim = await _context.Vouchers.AsNoTracking()
                .FirstOrDefaultAsync(v => v.Id == claimId && v.CompanyId == companyId && v.Kind == VoucherKind.ExpenseClaim && !v.IsDeleted, cancellationToken);
            // Receipts cannot settle a claim; the claim must be a live, uncancelled expense claim
            // of this company.
            if (isReceipt || claim is null || claim.IsCancelled)
            {
                return (null, "The expense claim being paid was not found (or is cancelled).");
            }
            // Settling a claim needs a single line against account 2101006, which the message
            // calls Expense Claims Payable.
            if (otherAccount?.Code != "2101006" || splits.Count > 1)
            {
                return (null, "An expense claim is paid from Expense Claims Payable.");
            }
            // The current voucher id is passed so the claim's remaining balance can be worked out
            // for it.
            var outstanding = await ExpenseClaimBalance.OutstandingAsync(_context, claimId, request.VoucherId, cancellationToken);
            if (amount > outstanding)
            {
                return (null, $"{claim.VoucherNumber} has only {outstanding:N2} left to pay.");
            }
            settlesId = claimId;
        }

        // The plan carries no journal lines from here; a withholding section is kept only when tax
        // is withheld, and an exemption only when none is.
        var plan = new Plan(request.Mode, date, party, partyId, partyName, cashBank, otherAccount, allocations, Array.Empty<PlannedJournalLine>(), amount, request.Reference, request.Narration, splits, unapplied, request.PaymentMethod, request.PayeeName, withholding, withholding > 0 ? request.WithholdingSection : null, withholding > 0 ? null : request.WithholdingExemption)
        {
            SalesTax = salesTax,
            SettlesVoucherId = settlesId,
            PayeeAtlStatus = !isReceipt && party == VoucherParty.Supplier && withholding > 0 ? request.PayeeAtlStatus : null,
            PayeeAtlCheckedAt = request.PayeeAtlCheckedAt,
            PayeeAtlListDate = request.PayeeAtlListDate,
            SalesTaxWithheld = stWithheld,
            SalesTaxWithholdingBasis = stWithheld > 0 ? request.SalesTaxWithholdingBasis : null,
            Discount = discount,
        };
        // Success is a plan with a null error; every failure above returns a null plan with a
        // message.
        return (plan, null);
    }

    /// <summary>
    /// Each ticked invoice must belong to this company and customer, must not be draft or
    /// cancelled, and may take at most what is still open on it (see SalesAllocationsAsync); the
    /// party's opening balance may be picked in place of invoices.
    /// </summary>
    private async Task<(IReadOnlyList<PlannedAllocation>? Allocations, string? Error)> PrepareInvoiceAllocationsAsync(Guid companyId, Guid customerId, string customerName, IReadOnlyList<VoucherAllocationInput>? requested, IReadOnlyDictionary<Guid, decimal> alreadyApplied, bool allowNone, CancellationToken cancellationToken, (bool IsOpening, Guid? VoucherId) openingFor = default)
        => await SalesAllocationsAsync(companyId, customerId, customerName, requested, allowNone, openingFor, alreadyApplied, cancellationToken);

    /// <summary>The supplier's side of <see cref="PrepareInvoiceAllocationsAsync"/>, against bills.</summary>
    private async Task<(IReadOnlyList<PlannedAllocation>? Allocations, string? Error)> PrepareBillAllocationsAsync(Guid companyId, Guid supplierId, string supplierName, IReadOnlyList<VoucherAllocationInput>? requested, IReadOnlyDictionary<Guid, decimal> alreadyApplied, bool allowNone, CancellationToken cancellationToken, (bool IsOpening, Guid? VoucherId) openingFor = default)
        => await ResolveSupplierAllocationsAsync(companyId, supplierId, requested ?? [], allowNone, supplierName, openingFor, alreadyApplied, cancellationToken);

    /// <summary>
    /// Strips unticked rows and rejects bad ones, returning either the cleaned list or a message
    /// that uses documentWord as the document name.
    /// </summary>
    private static (List<VoucherAllocationInput>? Items, string? Error) CleanAllocations(IReadOnlyList<VoucherAllocationInput>? requested, string documentWord, bool allowNone)
    {
        var all = requested ?? Array.Empty<VoucherAllocationInput>();
        // The negative check runs on raw amounts before rounding.
        if (all.Any(a => a.Amount < 0))
        {
            return (null, "Amounts can't be negative.");
        }
        // Rows are rounded to two places and then those at zero are dropped, so 0.004 is treated
        // as unticked.
        var items = all.Select(a => a with { Amount = Math.Round(a.Amount, 2) }).Where(a => a.Amount > 0).ToList();
        if (items.Count == 0 && !allowNone)
        {
            return (null, "Tick at least one " + documentWord + " and enter the amount for it.");
        }
        // Duplicates are found by InvoiceId among the kept rows only, so a second, zero-amount row
        // for the same document does not count.
        if (items.Select(a => a.InvoiceId).Distinct().Count() != items.Count)
        {
            return (null, "The same " + documentWord + " is chosen twice.");
        }
        return (items, null);
    }
}
