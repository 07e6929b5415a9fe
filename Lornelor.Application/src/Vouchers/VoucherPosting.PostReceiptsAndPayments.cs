/*
 * Posts a voucher from its checked plan. PostAsync hands the voucher to a builder for its kind.
 * The builder adds voucher lines, customer receipts or supplier payments to the shared context,
 * adjusts party and invoice balances, and returns the journal lines. PostAsync then copies the
 * plan onto the voucher and saves. It tags profit-and-loss lines with the voucher's cost centre,
 * posts the journal entry and an optional mirrored reversal, links the new receipts or payments to
 * that entry, and saves again. Every voucher line built here goes through AddLine, so the voucher
 * and the context hold the same lines.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>Turns a checked voucher plan into transactions, balance changes and a journal entry.</summary>
internal sealed partial class VoucherPosting
{
    /// <summary>
    /// Returns the id of the main journal entry, not the reversal. Default accounts are ensured
    /// before any builder runs.
    /// </summary>
    public async Task<Guid> PostAsync(Voucher voucher, Plan plan, string userId, CancellationToken cancellationToken)
    {
        await _accounting.EnsureDefaultAccountsAsync(voucher.CompanyId, userId, cancellationToken);

        // Receipts, payments and notes are awaited because they load parties and invoices.
        // Transfers and claims are built synchronously. Every other kind falls to the plain
        // journal builder.
        var journalLines = voucher.Kind switch
        {
            VoucherKind.Receipt => await PostReceiptAsync(voucher, plan, userId, cancellationToken),
            VoucherKind.Payment => await PostPaymentAsync(voucher, plan, userId, cancellationToken),
            VoucherKind.DebitNote or VoucherKind.CreditNote => await PostNoteAsync(voucher, plan, userId, cancellationToken),
            VoucherKind.BankTransfer => PostTransferLines(voucher, plan, userId),
            VoucherKind.StaffClaim => PostClaimLines(voucher, plan, userId),
            _ => PostJournalLines(voucher, plan, userId),
        };

        // For debit and credit notes the counter party fills the other slot. For example, a note
        // with Party = Supplier, PartyId = S and CounterPartyId = C stores customer C and supplier
        // S. For other kinds the slot of the party not chosen stays null.
        var noteParty = voucher.Kind is VoucherKind.DebitNote or VoucherKind.CreditNote;
        voucher.SetDetails(plan.Mode, plan.Date,
            plan.Party, plan.Party == VoucherParty.Customer ? plan.PartyId : noteParty && plan.Party == VoucherParty.Supplier ? plan.CounterPartyId : null,
            plan.Party == VoucherParty.Supplier ? plan.PartyId : noteParty && plan.Party == VoucherParty.Customer ? plan.CounterPartyId : null,
            plan.Party == VoucherParty.Account ? plan.PartyId : null,
            plan.CashBank?.Id, plan.Amount, plan.Reference, plan.Narration, userId);
        voucher.SetPayment(plan.Method, plan.PayeeName, userId, plan.Withholding);
        voucher.SetWithholdingDetails(plan.WithholdingSection, plan.WithholdingExemption, userId);
        voucher.SetPayeeAtl(plan.PayeeAtlStatus, plan.PayeeAtlCheckedAt, plan.PayeeAtlListDate, userId);
        voucher.SetSalesTaxWithheld(plan.SalesTaxWithheld, plan.SalesTaxWithholdingBasis, userId);
        voucher.SetDiscount(plan.Discount, userId);
        voucher.SetCheque(plan.ChequeDate, plan.ChequeBank, userId);
        voucher.SetSalesTax(plan.SalesTax, userId);
        voucher.SetEmployee(plan.EmployeeId, plan.SettlesVoucherId, userId);
        // This first save writes the voucher details together with every line, receipt, payment
        // and balance change the builder queued.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Income and expense lines only: assets and liabilities move through balance sheet accounts.
        var postedLines = journalLines.ToList();
        if (voucher.CostCentreId is { } centre)
        {
            // Only codes used by this voucher are looked up, each once, so a single query decides
            // which are income or expense.
            var codes = postedLines.Select(l => l.AccountCode).Distinct().ToList();
            var profitAndLoss = await _context.ChartOfAccounts.AsNoTracking()
                .Where(a => a.CompanyId == voucher.CompanyId && codes.Contains(a.Code)
                            && (a.AccountType == AccountType.Income || a.AccountType == AccountType.Expense))
                .Select(a => a.Code).ToListAsync(cancellationToken);
            // A line that already has a cost centre, such as one from a split, keeps it. Only
            // income and expense lines without one take the voucher's centre. For example, a split
            // expense line with centre A stays A, and the cash line gets none.
            postedLines = postedLines
                .Select(l => l.CostCentreId is null && profitAndLoss.Contains(l.AccountCode) ? l with { CostCentreId = centre } : l).ToList();
        }

        // Party and narration are each added after a dash only when present, so a voucher with
        // neither is described by kind name and number alone.
        var description = KindName(voucher.Kind) + " " + voucher.VoucherNumber
                          + (string.IsNullOrEmpty(plan.PartyName) ? string.Empty : " — " + plan.PartyName)
                          + (voucher.Narration is null ? string.Empty : " — " + voucher.Narration);
        // The posted lines include the cost centres assigned above, and the entry points back to
        // this voucher by id and number.
        var journalId = await _accounting.PostJournalEntryAsync(voucher.CompanyId, plan.Date, EntryType(voucher.Kind),
            description, postedLines, DocumentReferenceType.Voucher, voucher.Id, voucher.VoucherNumber, userId, cancellationToken);

        voucher.SetJournalEntry(journalId, userId);
        // The reversal stays null unless the plan gives a reverse-on date.
        Guid? reversalId = null;
        if (plan.ReverseOn is { } reverseOn)
        {
            // Each line's debit and credit are swapped, so a 500 debit becomes a 500 credit dated
            // reverseOn. The reversal exactly undoes the entry under the same reference.
            reversalId = await _accounting.PostJournalEntryAsync(voucher.CompanyId, reverseOn, EntryType(voucher.Kind),
                "Auto-reversal of " + voucher.VoucherNumber
                + (voucher.Narration is null ? string.Empty : " — " + voucher.Narration),
                postedLines.Select(l => l with { DebitAmount = l.CreditAmount, CreditAmount = l.DebitAmount }).ToList(),
                DocumentReferenceType.Voucher, voucher.Id, voucher.VoucherNumber, userId, cancellationToken);
        }
        // Called even without a reversal, in which case both the date and the id are null.
        voucher.SetAutoReversal(plan.ReverseOn, reversalId, userId);

        // Link each newly created receipt or payment to the journal entry.
        foreach (var line in voucher.Lines.Where(l => l.LinkedRecordId is not null))
        {
            // Receipt vouchers look up customer receipts. Every other kind with linked records
            // looks up supplier payments. A record not found is skipped through the
            // null-conditional call.
            if (voucher.Kind == VoucherKind.Receipt)
                (await _context.CustomerReceipts.FirstOrDefaultAsync(r => r.Id == line.LinkedRecordId, cancellationToken))
                    ?.SetJournalEntry(journalId, userId);
            else
                (await _context.SupplierPayments.FirstOrDefaultAsync(p => p.Id == line.LinkedRecordId, cancellationToken))
                    ?.SetJournalEntry(journalId, userId);
        }

        // The second save writes the journal links, the reversal fields and the updated receipts
        // or payments.
        await _context.SaveChangesAsync(userId, cancellationToken);
        return journalId;
    }

    /// <summary>
    /// The debits are the net cash, plus discount and withholding when above zero. The credits
    /// depend on the party: one per split for an Account, or the full plan amount against the
    /// supplier or customer control account.
    /// </summary>
    private async Task<List<JournalLineRequest>> PostReceiptAsync(Voucher voucher, Plan plan, string userId, CancellationToken cancellationToken)
    {
        // A receipt must have a cash or bank account in its plan.
        var cashBank = plan.CashBank!;
        var lines = new List<JournalLineRequest> { new(cashBank.Code, plan.NetCash, 0) };
        if (plan.Discount > 0)
            lines.Add(new JournalLineRequest("6102004", plan.Discount, 0, "Discount given to " + plan.PartyName));
        if (plan.Withholding > 0)
            lines.Add(new JournalLineRequest("1106002", plan.Withholding, 0, "Tax deducted by " + plan.PartyName));

        // Account receipts credit each split's own account and carry its cost centre. Voucher
        // lines are numbered from 1.
        if (plan.Party == VoucherParty.Account)
        {
            var lineNumber = 1;
            foreach (var split in SplitsOf(plan))
            {
                AddLine(voucher, new VoucherLine(voucher.Id, lineNumber++, null, null, null, split.Account.Id, split.Account.Code,
                    split.Account.Name, split.Amount, 0, split.Amount, split.Narration, _device.DeviceId, userId), split.CostCentreId);
                lines.Add(new JournalLineRequest(split.Account.Code, 0, split.Amount, split.Narration, split.CostCentreId));
            }
            return lines;
        }

        if (plan.Party == VoucherParty.Supplier)
        {
            // A supplier receipt is a refund, so the supplier balance rises by the amount and the
            // supplier control account is credited. FirstAsync throws if the supplier is missing.
            var supplier = await _context.Suppliers.FirstAsync(s => s.Id == plan.PartyId, cancellationToken);
            supplier.AdjustBalance(plan.Amount, userId);
            AddLine(voucher, new VoucherLine(voucher.Id, 1, null, null, null, null, null, null, plan.Amount, 0, plan.Amount, plan.Narration, _device.DeviceId, userId));
            lines.Add(new JournalLineRequest(SuppliersAccountCode, 0, plan.Amount, "Refund from " + supplier.Name));
            return lines;
        }

        var customer = await _context.Customers.FirstAsync(c => c.Id == plan.PartyId, cancellationToken);
        // Only the cash-bank code "1101001" gives Cash mode. Any other account gives Bank.
        var paymentMode = cashBank.Code == "1101001" ? InvoicePaymentMode.Cash : InvoicePaymentMode.Bank;
        if (plan.Allocations.Count == 0)
        {
            AddCustomerReceipt(voucher, customer, null, null, plan.Amount, plan, paymentMode, 1, userId);
        }
        else
        {
            var lineNumber = 1;
            foreach (var allocation in plan.Allocations)
            {
                // An opening-balance allocation has no invoice, so its receipt carries only the
                // text "Opening balance".
                if (allocation.Opening)
                {
                    AddCustomerReceipt(voucher, customer, null, "Opening balance", allocation.Amount, plan, paymentMode, lineNumber++, userId);
                    continue;
                }

                var invoice = await _context.SalesInvoices.FirstAsync(i => i.Id == allocation.InvoiceId, cancellationToken);
                // Reduces the invoice's outstanding amount before the matching receipt is created.
                invoice.RecordPayment(allocation.Amount, userId);
                AddCustomerReceipt(voucher, customer, invoice.Id, allocation.DocumentNumber, allocation.Amount, plan, paymentMode, lineNumber++, userId);
            }

            if (plan.Unapplied > 0)
                AddCustomerReceipt(voucher, customer, null, null, plan.Unapplied, plan, paymentMode, lineNumber, userId);
        }

        // The control account is credited with the full amount once, however it was split across
        // receipts.
        lines.Add(new JournalLineRequest(CustomersAccountCode, 0, plan.Amount, customer.Name));
        return lines;
    }

    /// <summary>
    /// Creates one customer receipt per allocation and lowers the customer balance by its amount.
    /// The receipt's voucher line carries the invoice id and number. The plan narration is used
    /// only when there is no invoice. LinkRecord lets PostAsync later attach the journal entry id.
    /// </summary>
    private void AddCustomerReceipt(Voucher voucher, Customer customer, Guid? invoiceId, string? invoiceNumber, decimal amount,
        Plan plan, InvoicePaymentMode paymentMode, int lineNumber, string userId)
    {
        var receipt = new CustomerReceipt(voucher.CompanyId, voucher.VoucherNumber, customer.Id, amount, plan.Date,
            plan.Reference, paymentMode, null, _device.DeviceId, userId);
        if (invoiceId is { } id)
            receipt.LinkInvoice(id);
        customer.AdjustBalance(-amount, userId);
        _context.CustomerReceipts.Add(receipt);
        var line = new VoucherLine(voucher.Id, lineNumber, invoiceId, null, invoiceNumber, null, null, null, amount, 0, 0, invoiceId is null ? plan.Narration : null, _device.DeviceId, userId);
        line.LinkRecord(receipt.Id);
        AddLine(voucher, line);
    }

    /// <summary>
    /// Builds the debit side for the party first. The cash or bank credit of the net cash follows,
    /// then sales tax withheld, discount and income-tax withholding when each is above zero.
    /// </summary>
    private async Task<List<JournalLineRequest>> PostPaymentAsync(Voucher voucher, Plan plan, string userId, CancellationToken cancellationToken)
    {
        var cashBank = plan.CashBank!;
        var lines = new List<JournalLineRequest>();
        if (plan.Party == VoucherParty.Account)
        {
            var lineNumber = 1;
            foreach (var split in SplitsOf(plan))
            {
                AddLine(voucher, new VoucherLine(voucher.Id, lineNumber++, null, null, null, split.Account.Id, split.Account.Code,
                    split.Account.Name, split.Amount, split.Amount, 0, split.Narration, _device.DeviceId, userId), split.CostCentreId);
                lines.Add(new JournalLineRequest(split.Account.Code, split.Amount, 0, split.Narration, split.CostCentreId));
            }
            // Input sales tax is debited apart from the splits. With the default single split,
            // which is the amount less the sales tax, an amount of 1,170 with 170 tax gives a
            // 1,000 split and a 170 tax line.
            if (plan.SalesTax > 0)
                lines.Add(new JournalLineRequest("1106001", plan.SalesTax, 0, "Input sales tax — " + plan.PartyName));
        }
        else if (plan.Party == VoucherParty.Customer)
        {
            var customer = await _context.Customers.FirstAsync(c => c.Id == plan.PartyId, cancellationToken);
            // A customer payment is a refund, so the customer balance rises by the amount and the
            // customer control account is debited.
            customer.AdjustBalance(plan.Amount, userId);
            AddLine(voucher, new VoucherLine(voucher.Id, 1, null, null, null, null, null, null, plan.Amount, plan.Amount, 0, plan.Narration, _device.DeviceId, userId));
            lines.Add(new JournalLineRequest(CustomersAccountCode, plan.Amount, 0, "Refund to " + customer.Name));
        }
        else
        {
        // Supplier payments follow the same allocation pattern as customer receipts: opening,
        // invoice, then any unapplied remainder.
        var supplier = await _context.Suppliers.FirstAsync(s => s.Id == plan.PartyId, cancellationToken);
        if (plan.Allocations.Count == 0)
        {
            AddSupplierPayment(voucher, supplier, null, null, plan.Amount, plan, 1, userId);
        }
        else
        {
            var lineNumber = 1;
            foreach (var allocation in plan.Allocations)
            {
                if (allocation.Opening)
                {
                    AddSupplierPayment(voucher, supplier, null, "Opening balance", allocation.Amount, plan, lineNumber++, userId);
                    continue;
                }

                var invoice = await _context.PurchaseInvoices.FirstAsync(i => i.Id == allocation.InvoiceId, cancellationToken);
                invoice.RecordPayment(allocation.Amount, userId);
                AddSupplierPayment(voucher, supplier, invoice.Id, allocation.DocumentNumber, allocation.Amount, plan, lineNumber++, userId);
            }

            if (plan.Unapplied > 0)
                AddSupplierPayment(voucher, supplier, null, null, plan.Unapplied, plan, lineNumber, userId);
        }

        // The supplier control account is debited with the full amount once, whatever the
        // allocation.
        lines.Add(new JournalLineRequest(SuppliersAccountCode, plan.Amount, 0, supplier.Name));
        }

        lines.Add(new JournalLineRequest(cashBank.Code, 0, plan.NetCash));
        if (plan.SalesTaxWithheld > 0)
        {
            // The account for sales tax withheld is resolved or created here, so its code is known
            // before the line is added.
            var stWhCode = await StWithheldAccount.EnsureAsync(_context, voucher.CompanyId, voucher.DeviceId, userId, cancellationToken);
            lines.Add(new JournalLineRequest(stWhCode, 0, plan.SalesTaxWithheld, "Sales tax withheld from " + plan.PartyName + " u/s 3(7)"));
        }
        if (plan.Discount > 0)
            lines.Add(new JournalLineRequest("4201003", 0, plan.Discount, "Discount from " + plan.PartyName));
        if (plan.Withholding > 0)
        {
            // A non-empty withholding section gets its own account from WhtAccounts. A null or
            // empty section posts to the fixed code "2103001".
            var whCode = plan.WithholdingSection is { Length: > 0 } s
                ? await WhtAccounts.EnsureAsync(_context, voucher.CompanyId, s, voucher.DeviceId, userId, cancellationToken)
                : "2103001";
            // The " u/s " suffix is added whenever the section is non-null.
            lines.Add(new JournalLineRequest(whCode, 0, plan.Withholding,
                "Tax withheld from " + plan.PartyName + (plan.WithholdingSection is { } sec ? " u/s " + WhtSection.CodeOf(sec) : "")));
        }
        return lines;
    }

    /// <summary>
    /// Mirrors AddCustomerReceipt for suppliers: the supplier balance drops by the amount. The bill
    /// id is passed in the voucher line's fourth argument rather than the third used for sales
    /// invoices.
    /// </summary>
    private void AddSupplierPayment(Voucher voucher, Supplier supplier, Guid? billId, string? billNumber, decimal amount,
        Plan plan, int lineNumber, string userId)
    {
        var payment = new SupplierPayment(voucher.CompanyId, voucher.VoucherNumber, supplier.Id, amount, plan.Date,
            plan.Reference, _device.DeviceId, userId);
        if (billId is { } id)
            payment.LinkInvoice(id);
        supplier.AdjustBalance(-amount, userId);
        _context.SupplierPayments.Add(payment);
        var line = new VoucherLine(voucher.Id, lineNumber, null, billId, billNumber, null, null, null, amount, 0, 0, billId is null ? plan.Narration : null, _device.DeviceId, userId);
        line.LinkRecord(payment.Id);
        AddLine(voucher, line);
    }

    /// <summary>The splits posted against an Account voucher — its own split lines, else the one other account.</summary>
    private static IEnumerable<PlannedSplit> SplitsOf(Plan plan) =>
        plan.Splits.Count > 0
            ? plan.Splits
            : new[] { new PlannedSplit(plan.OtherAccount!, plan.Amount - plan.SalesTax, plan.Narration, null) };

    /// <summary>
    /// Sets the cost centre before the line is attached. A null value leaves the line without one,
    /// so PostAsync can fill it for income and expense lines.
    /// </summary>
    private void AddLine(Voucher voucher, VoucherLine line, Guid? costCentreId = null)
    {
        line.SetCostCentre(costCentreId);
        voucher.AddLine(line);
        _context.VoucherLines.Add(line);
    }

}
