using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

internal sealed partial class VoucherPosting
{
    // ---- Plan builders — Receipt / Payment -----------------------------------

    /// <summary>Posts the plan's journal lines as they stand, one voucher line
    /// and one ledger line each.</summary>
    private List<JournalLineRequest> PostJournalLines(Voucher voucher, Plan plan, string userId)
    {
        var requests = new List<JournalLineRequest>();
        var lineNumber = 1;
        foreach (var line in plan.JournalLines)
        {
            // The amount column stays 0 here, and the debit and credit come straight from the
            // planned line.
            AddLine(voucher, new VoucherLine(
                voucher.Id, lineNumber++, null, null, null,
                line.Account.Id, line.Account.Code, line.Account.Name,
                0m, line.Debit, line.Credit, line.Narration, _device.DeviceId, userId), line.CostCentreId);
            requests.Add(new JournalLineRequest(line.Account.Code, line.Debit, line.Credit, line.Narration, line.CostCentreId));
        }
        return requests;
    }

    /// <summary>One party's line for the whole amount, each allocation recorded
    /// against its invoice or bill, then either the counter-party's line or the
    /// split lines on the other side.</summary>
    private async Task<List<JournalLineRequest>> PostNoteAsync(
        Voucher voucher, Plan plan, string userId, CancellationToken cancellationToken
    )
    {
        // debitsParty sets the side of every line below. The party line takes that side, and the
        // counter-party or split lines take the other side, so the split path balances only when
        // the splits sum to plan.Amount.
        var debitsParty = DebitsParty(voucher.Kind);
        var isCustomer = plan.Party == VoucherParty.Customer;

        // The party's line — one line for the whole amount.
        string moneyCode = isCustomer ? CustomersAccountCode : SuppliersAccountCode;
        // The party's line goes to the ledger only; it gets no voucher line.
        var lines = new List<JournalLineRequest>
        {
            new(moneyCode, debitsParty ? plan.Amount : 0m, debitsParty ? 0m : plan.Amount, plan.PartyName),
        };

        // The balance moves by a signed amount that matches the party line's side. With an Amount
        // of 500, it is +500 when the party is debited and −500 when credited.
        await AdjustPartyAsync(isCustomer, plan.PartyId, debitsParty ? plan.Amount : -plan.Amount, userId, cancellationToken);

        // The allocations — a payment recorded on each invoice.
        var lineNumber = 1;
        // Allocations add voucher lines with zero debit and credit, so they settle invoices
        // without posting anything to the ledger. FirstAsync throws when no invoice has the id,
        // and the rest of the posting does not run. Allocations are numbered from 1, and split
        // lines continue from there.
        foreach (var allocation in plan.Allocations)
        {
            // A customer's allocation goes to the sales invoice, a supplier's
            // to the purchase invoice.
            if (isCustomer)
            {
                var invoice = await _context.SalesInvoices.FirstAsync(
                    i => i.Id == allocation.InvoiceId, cancellationToken);
                invoice.RecordPayment(allocation.Amount, userId);
            }
            else
            {
                var bill = await _context.PurchaseInvoices.FirstAsync(
                    i => i.Id == allocation.InvoiceId, cancellationToken);
                bill.RecordPayment(allocation.Amount, userId);
            }
            AddLine(voucher, new VoucherLine(
                voucher.Id, lineNumber++,
                isCustomer ? allocation.InvoiceId : null,    // a sales invoice is the settled id
                isCustomer ? null : allocation.InvoiceId,    // a supplier's bill takes the purchase-invoice id
                allocation.DocumentNumber, null, null, null,
                allocation.Amount, 0m, 0m, null, _device.DeviceId, userId), null);
        }

        // The counter-account when there is one; otherwise the split legs.
        if (plan.CounterPartyId is { } counterPartyId)
        {
            // The counter-party is the other kind of party, on the opposite side. On this path
            // plan.Splits are not used.
            var counterCode = isCustomer ? SuppliersAccountCode : CustomersAccountCode;
            lines.Add(new JournalLineRequest(
                counterCode, debitsParty ? 0m : plan.Amount, debitsParty ? plan.Amount : 0m, plan.CounterPartyName));
            // The sign is opposite to the party's, so with an Amount of 500 one balance moves +500
            // and the other −500.
            await AdjustPartyAsync(!isCustomer, counterPartyId, debitsParty ? -plan.Amount : plan.Amount, userId, cancellationToken);
        }
        else
        {
            foreach (var split in plan.Splits)
            {
                AddLine(voucher, new VoucherLine(
                    voucher.Id, lineNumber++, null, null, null,
                    split.Account.Id, split.Account.Code, split.Account.Name,
                    split.Amount, debitsParty ? 0m : split.Amount, debitsParty ? split.Amount : 0m,
                    split.Narration, _device.DeviceId, userId), split.CostCentreId);
                lines.Add(new JournalLineRequest(
                    split.Account.Code, debitsParty ? 0m : split.Amount, debitsParty ? split.Amount : 0m, split.Narration, split.CostCentreId));
            }
        }
        return lines;
    }

    // ---- Plan builders — Transfer / Claim -------------------------------------

    /// <summary>Dr one money account, Cr the other — between two cash-and-bank
    /// accounts; nothing else changes.</summary>
    private List<JournalLineRequest> PostTransferLines(Voucher voucher, Plan plan, string userId)
    {
        var other = plan.OtherAccount;
        var cashBank = plan.CashBank;
        // Only the receiving account gets a voucher line. The credit to the cash-bank account
        // exists only in the ledger requests.
        AddLine(voucher, new VoucherLine(
            voucher.Id, 1, null, null, null,
            other.Id, other.Code, other.Name, plan.Amount, plan.Amount, 0m, plan.Narration, _device.DeviceId, userId), null);
        return
        [
            new(other.Code, plan.Amount, 0m, $"From {cashBank.Name}"),
            new(cashBank.Code, 0m, plan.Amount, $"To {other.Name}"),
        ];
    }

    /// <summary>Dr the splits to their accounts, with the input sales tax on its
    /// own line, Cr the claims account for the whole amount.</summary>
    private List<JournalLineRequest> PostClaimLines(Voucher voucher, Plan plan, string userId)
    {
        var lines = new List<JournalLineRequest>();
        var lineNumber = 1;
        foreach (var split in plan.Splits)
        {
            AddLine(voucher, new VoucherLine(
                voucher.Id, lineNumber++, null, null, null,
                split.Account.Id, split.Account.Code, split.Account.Name,
                split.Amount, split.Amount, 0m, split.Narration, _device.DeviceId, userId), split.CostCentreId);
            lines.Add(new JournalLineRequest(split.Account.Code, split.Amount, 0m, split.Narration, split.CostCentreId));
        }
        // A tax of zero or less adds no line. The tax line never gets a voucher line.
        if (plan.SalesTax > 0)
        {
            lines.Add(new JournalLineRequest(
                "1106001", plan.SalesTax, 0m, $"Input sales tax — claim of {plan.PartyName}"));
        }
        // The credit is plan.Amount, so the entry balances only when Amount equals the split total
        // plus SalesTax. For example, splits of 400 with tax of 72 need an Amount of 472.
        lines.Add(new JournalLineRequest("2101006", 0m, plan.Amount, plan.PartyName));
        return lines;
    }

    // ---- the plan — what a voucher will do -----------------------------------

    internal sealed record PlannedAllocation(Guid InvoiceId, string DocumentNumber, decimal Amount, bool Opening = false)
    {
        /// <summary>Which kind of document <see cref="InvoiceId"/> is: a sales invoice or a purchase invoice (bill).</summary>
        public DocumentReferenceType InvoiceType { get; init; } = DocumentReferenceType.SalesInvoice;
        public Guid? SalesInvoiceId => InvoiceType == DocumentReferenceType.SalesInvoice ? InvoiceId : null;
        public Guid? PurchaseInvoiceId => InvoiceType == DocumentReferenceType.PurchaseInvoice ? InvoiceId : null;
    }
    internal sealed record PlannedJournalLine(
        ChartOfAccount Account,
        decimal Debit,
        decimal Credit,
        string? Narration,
        Guid? CostCentreId = null  // carries a voucher line's cost centre onto this line's ledger posting
    )
    {
        /// <summary>
        /// A line given by its side and amount; one that stands against an invoice or bill carries
        /// that document's number and id.
        /// </summary>
        public PlannedJournalLine(ChartOfAccount? account, VoucherEffect effect, decimal amount, string? narration,
            Guid? costCentreId, string? reference = null, Guid? salesInvoiceId = null, Guid? purchaseInvoiceId = null)
            : this(account!, effect == VoucherEffect.Debit ? amount : 0m, effect == VoucherEffect.Credit ? amount : 0m, narration, costCentreId)
        {
            Reference = reference;
            SalesInvoiceId = salesInvoiceId;
            PurchaseInvoiceId = purchaseInvoiceId;
        }

        public string? Reference { get; init; }
        public Guid? SalesInvoiceId { get; init; }
        public Guid? PurchaseInvoiceId { get; init; }
    }
    internal sealed record PlannedSplit(
        ChartOfAccount Account,
        decimal Amount,
        string? Narration,
        Guid? CostCentreId = null  // carries a voucher line's cost centre onto this line's ledger posting
    );

    /// <summary>What a voucher will do — the party, the money accounts, the
    /// allocations, journal lines and splits, and the withholding applied.</summary>
    internal sealed partial record Plan(
        VoucherMode Mode,
        DateTime Date,
        VoucherParty? Party,
        Guid? PartyId,
        string? PartyName,
        ChartOfAccount? CashBank,
        ChartOfAccount? OtherAccount,
        IReadOnlyList<PlannedAllocation> Allocations,
        IReadOnlyList<PlannedJournalLine> JournalLines,
        decimal Amount,
        string? Reference,
        string? Narration,
        IReadOnlyList<PlannedSplit> Splits,
        decimal Unapplied = 0m,
        VoucherPaymentMethod Method = default,
        string? PayeeName = null,
        decimal Withholding = 0m,
        string? WithholdingSection = null,
        string? WithholdingExemption = null
    );
}
