/*
 * Checks and plans ledger-mode journal vouchers, and undoes everything a posted voucher did.
 * PrepareJournalAsync rounds and filters the input lines, checks their signs and balance, resolves
 * each account through ResolvePostableAsync and checks any reversing date against the books lock.
 * It returns either a Plan or an error message. ReverseAsync unwinds linked receipts and payments,
 * note balances and refund deposits, then deletes the voucher lines and saves. Only after that
 * does it retire any auto-reversal entry and the voucher's own journal entry, using
 * RemoveEntryAsync or a mirrored posting, with a save after each step.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

// Two halves of posting: preparing/posting a ledger receipt or payment, and reversing every
// trace of one being posted.
internal sealed partial class VoucherPosting
{
    // ---- Ledger receipts and payments ----

    private async Task<(Plan? Plan, string Error)> PrepareJournalAsync(Guid companyId, SaveVoucherCommand request, DateTime date, CancellationToken cancellationToken)
    {
        // Amounts are rounded to two places before zero lines are dropped, so a debit of 0.004
        // becomes 0 and its line disappears. Null or all-zero input leaves raw empty, and the
        // check below then rejects it.
        var raw = (request.JournalLines ?? Array.Empty<VoucherJournalLineInput>())
            .Select(l => l with { Debit = Math.Round(l.Debit, 2), Credit = Math.Round(l.Credit, 2) })
            .Where(l => l.Debit != 0m || l.Credit != 0m)
            .ToList();
        // Errors are returned in a fixed order: negative amounts first, then lines with both sides
        // filled, then a missing side, then an imbalance. Only the first failing rule is reported.
        if (raw.Any(l => l.Debit < 0 || l.Credit < 0)) { return (null, "Debit and credit amounts can't be negative."); }
        if (raw.Any(l => l.Debit > 0 && l.Credit > 0)) { return (null, "Each line is either a debit or a credit, not both."); }
        if (raw.Count < 2 || !raw.Any(l => l.Debit > 0) || !raw.Any(l => l.Credit > 0))
        {
            return (null, "A journal voucher needs at least one debit line and one credit line.");
        }
        // Totals are compared exactly on the rounded figures. Debits of 100.00 against credits of
        // 60.00 + 40.00 pass, while 100.00 against 99.99 fails with both totals shown to two
        // places.
        var totalDebit = raw.Sum(l => l.Debit);
        var totalCredit = raw.Sum(l => l.Credit);
        if (totalDebit != totalCredit)
        {
            return (null, $"Debits ({totalDebit:N2}) and credits ({totalCredit:N2}) must be equal.");
        }

        var lines = new List<PlannedJournalLine>();
        // Accounts are resolved one line at a time, in input order, and the first invalid account
        // ends the method with that account's error and no plan.
        foreach (var line in raw)
        {
            var (account, error) = await ResolvePostableAsync(companyId, line.AccountId, cancellationToken);
            if (account is null) { return (null, error); }
            lines.Add(new PlannedJournalLine(account, line.Debit, line.Credit, line.Narration, line.CostCentreId));
        }

        // Only the date part of ReverseOn is kept. Because the test is "less than or equal", a
        // reversal on the voucher's own day is rejected.
        DateTime? reverseOn = request.ReverseOn?.Date;
        if (reverseOn is { } reversing)
        {
            if (reversing <= date) { return (null, "The reversing date must be after the voucher's date."); }
            // A future-dated reversal can land in a year that is closed by then, so the lock is
            // checked on that date, not on today.
            var lockError = await BooksLock.CheckAsync(_context, companyId, reversing, cancellationToken);
            if (lockError is not null) { return (null, lockError); }
        }
        // A ledger plan carries no party, allocations or splits, and its amount is the debit
        // total. On success the error slot is null.
        return (new Plan(
            VoucherMode.Ledger, date, null, null, string.Empty, null, null,
            Array.Empty<PlannedAllocation>(), lines, totalDebit,
            request.Reference, request.Narration,
            Array.Empty<PlannedSplit>(), 0m, default(VoucherPaymentMethod), null, 0m, null, null) { ReverseOn = reverseOn }, null);
    }

    /// <summary>
    /// An account is postable only if it belongs to this company, is not deleted, is active and is
    /// not a heading. Control accounts matched by the customer or supplier code are also refused,
    /// because their figures come from party balances.
    /// </summary>
    private async Task<(ChartOfAccount? Account, string Error)> ResolvePostableAsync(Guid companyId, Guid accountId, CancellationToken cancellationToken)
    {
        var account = await _context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId && a.CompanyId == companyId && !a.IsDeleted && a.IsActive, cancellationToken);
        if (account is null) { return (null, "Choose a valid account."); }
        if (account.IsGroup) { return (null, $"{account.Code} {account.Name} is a heading. Choose one of the accounts under it."); }
        if (account.Code == CustomersAccountCode || account.Code == SuppliersAccountCode)
        {
            return (null, $"{account.Code} {account.Name} is kept by customer and supplier balances. Choose the customer or supplier instead.");
        }
        return (account, null);
    }

    // ---- Reversal ----

    public async Task ReverseAsync(Voucher voucher, DateTime date, string reason, string userId, CancellationToken cancellationToken, bool replace = false)
    {
        // Undo the side effects recorded against the documents this voucher settled.
        foreach (var line in voucher.Lines.Where(l => l.LinkedRecordId is not null))
        {
            // A receipt voucher unwinds customer receipts and a payment voucher unwinds supplier
            // payments. For any other kind, a linked record is left untouched here.
            if (voucher.Kind == VoucherKind.Receipt)
            {
                await ReverseCustomerReceiptAsync(line.LinkedRecordId!.Value, userId, cancellationToken);
            }
            else if (voucher.Kind == VoucherKind.Payment)
            {
                await ReverseSupplierPaymentAsync(line.LinkedRecordId!.Value, userId, cancellationToken);
            }
        }

        if (voucher.Kind is VoucherKind.CreditNote or VoucherKind.DebitNote)
        {
            await ReverseNoteBalancesAsync(voucher, userId, cancellationToken);
        }

        // A refund was drawn against the party's own credit, so returning the money is an advance
        // again: raise the deposit back.
        if (IsRefund(voucher.Kind, voucher.Party))
        {
            // AdjustBalance is called with the negated amount, so a refund of 150 adjusts the
            // party's balance by -150.
            if (voucher.Party == VoucherParty.Customer)
            {
                (await _context.Customers.FirstOrDefaultAsync(c => c.Id == voucher.CustomerId, cancellationToken))?.AdjustBalance(-voucher.Amount, userId);
            }
            else
            {
                (await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == voucher.SupplierId, cancellationToken))?.AdjustBalance(-voucher.Amount, userId);
            }
        }

        // Removing the lines before the first save puts their deletion in the same save as the
        // party and invoice changes above.
        _context.VoucherLines.RemoveRange(voucher.Lines);
        voucher.ClearLines();

        // Save here, while the original still records the journal entry it refers to: when this
        // voucher is the one whose entry made a pending reversal, that reference is what lets the
        // save retire the entry that is waiting to be posted.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Retire the automatic reversal entry this voucher recorded, if there is one.
        if (voucher.ReversalJournalEntryId is { } companionId)
        {
            // The companion entry is removed and the voucher's link to it is cleared, and the two
            // changes are saved together.
            await RemoveEntryAsync(voucher.CompanyId, companionId, userId, cancellationToken);
            voucher.SetAutoReversal(null, null, userId);
            await _context.SaveChangesAsync(userId, cancellationToken);
        }

        if (voucher.JournalEntryId is { } templateId)
        {
            var journalId = templateId;
            // Loaded without tracking because these lines are only read, to build the mirror
            // entry.
            var entryLines = await _context.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == journalId)
                .ToListAsync(cancellationToken);

            // With replace, the original entry is removed outright and its balances backed out, so
            // no counter-entry is left in the books.
            if (replace)
            {
                await RemoveEntryAsync(voucher.CompanyId, journalId, userId, cancellationToken);
            }
            else if (entryLines.Count > 0)
            {
                // Post an exact mirror of the original, swapping which side each line sits on.
                var reversing = entryLines
                    .Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount, l.DebitAmount, l.Description, l.CostCentreId))
                    .ToList();
                // Each line keeps its account, description and cost centre with the amounts
                // swapped. For example, Dr Bank 500 / Cr Sales 500 is posted back as Dr Sales 500
                // / Cr Bank 500 on the given date. An entry with no lines posts nothing.
                await _accounting.PostJournalEntryAsync(voucher.CompanyId, date, EntryType(voucher.Kind),
                    $"Reversal of {voucher.VoucherNumber} ({reason})", reversing, DocumentReferenceType.Voucher, voucher.Id, voucher.VoucherNumber, userId, cancellationToken);
            }
            // The link is cleared in every branch, so the voucher no longer points at the entry
            // whether it was removed, mirrored or had no lines.
            voucher.SetJournalEntry(null, userId);
            await _context.SaveChangesAsync(userId, cancellationToken);
        }
    }

    // Mark a journal entry and its lines removed and take the figures back off the accounts: one
    // place so a reversal that carries over its auto-reversal undoes precisely what it put on.
    private async Task RemoveEntryAsync(Guid companyId, Guid journalId, string userId, CancellationToken cancellationToken)
    {
        // Track the entry so its removal is saved with this reversal.
        var entry = await _context.JournalEntries.FirstOrDefaultAsync(j => j.Id == journalId, cancellationToken);
        // The lines are tracked so that marking them deleted is picked up by the caller's next
        // save. This method itself saves nothing.
        var lines = await _context.JournalEntryLines
            .Where(l => l.JournalEntryId == journalId && !l.IsDeleted)
            .ToListAsync(cancellationToken);

        // A missing or already-deleted entry returns before any balance changes, so a second call
        // cannot back the figures out twice.
        if (entry is null || entry.IsDeleted) { return; }

        // Accounts are looked up by code within the company. A line whose code matches no
        // undeleted account is still marked deleted, but no balance is changed for it.
        var codes = lines.Select(l => l.AccountCode).Distinct().ToList();
        var accountsByCode = await _context.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && codes.Contains(a.Code))
            .ToDictionaryAsync(a => a.Code, cancellationToken);

        var now = DateTime.UtcNow;
        entry.IsDeleted = true; entry.ModifiedOn = now; entry.ModifiedBy = userId;

        // Back out the original balances.
        foreach (var line in lines)
        {
            // The credit amount goes in the first argument and the debit in the second, the same
            // swap the mirror entry uses.
            accountsByCode.GetValueOrDefault(line.AccountCode)?.ApplyBalance(line.CreditAmount, line.DebitAmount, userId);
            line.IsDeleted = true; line.ModifiedOn = now; line.ModifiedBy = userId;
        }
    }

    private async Task ReverseNoteBalancesAsync(Voucher voucher, string userId, CancellationToken cancellationToken)
    {
        // The main party moves against the note's direction and the other party, if set, moves the
        // opposite way. Example: a note of 200 for which DebitsParty is true, on a customer with a
        // supplier also set. The customer gets AdjustPartyAsync(true, -200), so
        // AdjustBalance(-200). The supplier gets AdjustPartyAsync(false, 200), which
        // AdjustPartyAsync negates to AdjustBalance(-200).
        var debits = DebitsParty(voucher.Kind);
        var mainIsCustomer = voucher.Party == VoucherParty.Customer;
        await AdjustPartyAsync(mainIsCustomer, mainIsCustomer ? voucher.CustomerId : voucher.SupplierId, debits ? -voucher.Amount : voucher.Amount, userId, cancellationToken);
        var other = mainIsCustomer ? voucher.SupplierId : voucher.CustomerId;
        if (other is not null)
        {
            await AdjustPartyAsync(!mainIsCustomer, other, debits ? voucher.Amount : -voucher.Amount, userId, cancellationToken);
        }
        // invoice lines: reverse what they applied to each document.
        foreach (var line in voucher.Lines.Where(l => l.SalesInvoiceId is not null || l.PurchaseInvoiceId is not null))
        {
            // A line with both IDs set only adjusts the sales invoice, because the sales branch is
            // checked first.
            if (line.SalesInvoiceId is { } invoiceId)
            {
                (await _context.SalesInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken))?.RecordPayment(-line.Amount, userId);
            }
            else if (line.PurchaseInvoiceId is { } billId)
            {
                (await _context.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == billId, cancellationToken))?.RecordPayment(-line.Amount, userId);
            }
        }
    }

    /// <summary>
    /// The amount passes to a customer unchanged but is negated for a supplier. A null party or a
    /// zero amount does nothing.
    /// </summary>
    private async Task AdjustPartyAsync(bool isCustomer, Guid? partyId, decimal debit, string userId, CancellationToken cancellationToken)
    {
        if (partyId is not { } id || debit == 0m) { return; }
        if (isCustomer) { (await _context.Customers.FirstOrDefaultAsync(c => c.Id == id, cancellationToken))?.AdjustBalance(debit, userId); }
        else { (await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == id, cancellationToken))?.AdjustBalance(-debit, userId); }
    }

    private async Task ReverseCustomerReceiptAsync(Guid receiptId, string userId, CancellationToken cancellationToken)
    {
        // Already-deleted receipts are skipped, so repeating the reversal does not add the amount
        // back twice.
        var receipt = await _context.CustomerReceipts.FirstOrDefaultAsync(r => r.Id == receiptId && !r.IsDeleted, cancellationToken);
        if (receipt is null) { return; }
        if (receipt.SalesInvoiceId is { } invoiceId)
        {
            (await _context.SalesInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken))?.RecordPayment(-receipt.Amount, userId);
        }
        (await _context.Customers.FirstOrDefaultAsync(c => c.Id == receipt.CustomerId, cancellationToken))?.AdjustBalance(receipt.Amount, userId);
        // The receipt is soft-deleted after its invoice payment is lowered and the customer's
        // balance is raised by the same amount.
        receipt.IsDeleted = true; receipt.ModifiedOn = DateTime.UtcNow; receipt.ModifiedBy = userId;
    }

    private async Task ReverseSupplierPaymentAsync(Guid paymentId, string userId, CancellationToken cancellationToken)
    {
        // This mirrors the customer case: the bill's payment is lowered, the supplier's balance is
        // raised by the payment amount, and the payment is soft-deleted.
        var payment = await _context.SupplierPayments.FirstOrDefaultAsync(p => p.Id == paymentId && !p.IsDeleted, cancellationToken);
        if (payment is null) { return; }
        if (payment.PurchaseInvoiceId is { } billId)
        {
            (await _context.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == billId, cancellationToken))?.RecordPayment(-payment.Amount, userId);
        }
        (await _context.Suppliers.FirstOrDefaultAsync(s => s.Id == payment.SupplierId, cancellationToken))?.AdjustBalance(payment.Amount, userId);
        payment.IsDeleted = true; payment.ModifiedOn = DateTime.UtcNow; payment.ModifiedBy = userId;
    }
}
