/*
 * Turns a save-voucher request into an unsaved posting plan and supplies the numbering and
 * classification that go with it. PrepareAsync checks cost centres first and then hands the
 * request to a preparer for its kind: transfers, expense claims, notes, or ordinary receipts and
 * payments. Each preparer returns either a Plan or an error message, never both, and writes
 * nothing to the database. NextNumberAsync and AppliedByInvoice are separate helpers that a caller
 * uses around that step. The class keeps no state between calls beyond the injected context and
 * services.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Models;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Documents;
using FluentValidation;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Posting a voucher, whatever kind it is.
/// </summary>
internal sealed partial class VoucherPosting
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly IDeviceService _device;

    /// <summary>
    /// The three services are only stored here; the methods shown read only from the context.
    /// </summary>
    public VoucherPosting(IApplicationDbContext context, IAccountingService accounting, IDeviceService device)
    {
        _context = context;
        _accounting = accounting;
        _device = device;
    }

    // ----- Classification -----------------------------------------------------------------------

    /// <summary>A receipt from a supplier or a payment to a customer: money coming back.</summary>
    internal static bool IsRefund(VoucherKind kind, VoucherParty? party)
        => kind == VoucherKind.Receipt && party == VoucherParty.Supplier
        || kind == VoucherKind.Payment && party == VoucherParty.Customer;

    /// <summary>
    /// True for a customer credit note or a supplier debit note. Any other pairing, including a
    /// null party, is false.
    /// </summary>
    internal static bool LowersBalance(VoucherKind kind, VoucherParty? party)
        => party == VoucherParty.Customer && kind == VoucherKind.CreditNote
        || party == VoucherParty.Supplier && kind == VoucherKind.DebitNote;

    /// <summary>
    /// The single place a voucher subledger is decided from the voucher type.
    /// </summary>
    internal static bool DebitsParty(VoucherKind kind) => kind == VoucherKind.DebitNote;

    /// <summary>
    /// Any kind not listed, such as a journal voucher, falls through to "JV", and KindName and
    /// EntryType fall back the same way.
    /// </summary>
    public static string Prefix(VoucherKind kind) => kind switch
    {
        VoucherKind.Receipt => "RV",
        VoucherKind.Payment => "PV",
        VoucherKind.DebitNote => "DN",
        VoucherKind.CreditNote => "CN",
        VoucherKind.Transfer => "TV",
        VoucherKind.Expense => "EC",
        _ => "JV"
    };

    public static string KindName(VoucherKind kind) => kind switch
    {
        VoucherKind.Receipt => "Receipt voucher",
        VoucherKind.Payment => "Payment voucher",
        VoucherKind.DebitNote => "Debit note",
        VoucherKind.CreditNote => "Credit note",
        VoucherKind.Transfer => "Transfer voucher",
        VoucherKind.Expense => "Expense claim",
        _ => "Journal voucher"
    };

    /// <summary>
    /// Maps the voucher kind to the journal entry type used for its ledger posting.
    /// </summary>
    private static JournalEntryType EntryType(VoucherKind kind) => kind switch
    {
        VoucherKind.Receipt => JournalEntryType.ReceiptVoucher,
        VoucherKind.Payment => JournalEntryType.PaymentVoucher,
        VoucherKind.DebitNote => JournalEntryType.DebitNote,
        VoucherKind.CreditNote => JournalEntryType.CreditNote,
        VoucherKind.Transfer => JournalEntryType.TransferVoucher,
        VoucherKind.Expense => JournalEntryType.ExpenseClaim,
        _ => JournalEntryType.JournalVoucher
    };

    // ----- Numbering ----------------------------------------------------------------------------

    /// <summary>
    /// The next number, by the company's own format for this voucher: its digits, how many to pad to,
    /// and what precedes them (<see cref="VoucherOptions"/>).
    /// </summary>
    public async Task<string> NextNumberAsync(Guid companyId, VoucherKind kind, CancellationToken cancellationToken)
    {
        // Filters are bypassed so deleted and cancelled vouchers still count, which keeps a number
        // from being issued twice.
        var existing = await _context.Vouchers.IgnoreQueryFilters()
            .Where(v => v.CompanyId == companyId && v.Kind == kind)
            .Select(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        // Reads the company's number format for this kind, which decides how a number is parsed
        // back and printed.
        var options = (await CompanyOptions.LoadAsync(_context, companyId, cancellationToken)).For(kind);
        var taken = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Starts after the highest number that options.NumberIn reads from existing numbers. With
        // no vouchers, or none it can read, Max gives null and numbering starts at 1. If "RV-0007"
        // is highest, the candidate is 8.
        var next = (existing.Max(options.NumberIn) ?? 0) + 1;
        // Steps past any formatted candidate already taken, compared without case, so "rv-0008"
        // also blocks "RV-0008".
        while (taken.Contains(options.Format(next)))
            next++;
        // Formats the first free number; nothing is reserved, so two concurrent callers can get
        // the same result.
        return options.Format(next);
    }

    // ----- Invoices held by a voucher ------------------------------------------------------------

    /// <summary>
    /// The share of each invoice a <b>given</b> voucher already holds. An invoice the voucher does
    /// not settle is absent.
    /// </summary>
    public static IReadOnlyDictionary<Guid, decimal> AppliedByInvoice(Voucher? voucher)
        => voucher?.Lines
            .Where(l => (l.SalesInvoiceId ?? l.PurchaseInvoiceId) is not null)
            .GroupBy(l => (l.SalesInvoiceId ?? l.PurchaseInvoiceId)!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount))
        ?? new Dictionary<Guid, decimal>();

    // ----- Preparation --------------------------------------------------------------------------

    /// <summary>Validates the input and works out the lines — without persisting anything.</summary>
    public async Task<(Plan? Plan, string? Error)> PrepareAsync(
        Guid companyId,
        VoucherKind kind,
        SaveVoucherCommand request,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
    {
        // Cost centres are checked before any kind-specific work, so a bad centre is reported
        // first whatever else is wrong.
        var costCentreError = await CheckCostCentresAsync(companyId, request, cancellationToken);
        if (costCentreError is not null) return (null, costCentreError);

        // Debit and credit notes go to PlanAsync; every kind that is not a note, transfer or
        // expense claim is prepared as an ordinary voucher.
        var (plan, error) = kind is VoucherKind.DebitNote or VoucherKind.CreditNote
            ? await PlanAsync(companyId, kind, request, alreadyApplied, request.VoucherDate, cancellationToken)
        : kind == VoucherKind.Transfer
            ? await PrepareTransferAsync(companyId, request, request.VoucherDate, cancellationToken)
        : kind == VoucherKind.Expense
            ? await PrepareClaimAsync(companyId, request, request.VoucherDate, cancellationToken)
        : await PrepareVoucherAsync(companyId, kind, request, request.VoucherDate, alreadyApplied, cancellationToken);
        // Cheque details are kept on a receipt, payment or transfer paid by cheque, as PlanPrepareAsync does.
        return plan is not null && kind is VoucherKind.Receipt or VoucherKind.Payment or VoucherKind.Transfer
            && request.PaymentMethod == VoucherPaymentMethod.Cheque
            ? (plan with { ChequeDate = request.ChequeDate?.Date, ChequeBank = string.IsNullOrWhiteSpace(request.ChequeBank) ? null : request.ChequeBank.Trim() }, null)
            : (plan, error);
    }

    /// <summary>
    /// Cost centres are arbitrary ids from the client, so they must be checked rather than trusted —
    /// a stale or hostile id would otherwise orphan the line and hide real spending from every report
    /// that groups by centre.
    /// </summary>
    private async Task<string?> CheckCostCentresAsync(
        Guid companyId, SaveVoucherCommand request, CancellationToken cancellationToken)
    {
        // Collects centre ids from the splits, the journal lines and the header, dropping nulls
        // and duplicates. A centre used on three lines is therefore counted once.
        var ids = (request.Splits ?? [])
            .Select(s => s.CostCentreId)
            .Concat((request.JournalLines ?? []).Select(l => l.CostCentreId))
            .Append(request.CostCentreId)
            .Where(id => id is not null)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        // A request that names no cost centre needs no lookup.
        if (ids.Count == 0) return null;

        // The count matches only if every id belongs to this company and is not deleted. With ids
        // {A, B}, a deleted B gives 1 and the request is refused.
        var valid = await _context.CostCentres.AsNoTracking()
            .CountAsync(c => ids.Contains(c.Id) && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        return valid == ids.Count ? null : "Choose a valid cost centre.";
    }

    /// <summary>The split lines of a voucher, each against a postable account.</summary>
    private async Task<(List<PlannedSplit>? Splits, string? Error)> PrepareSplitsAsync(
        Guid companyId,
        IReadOnlyList<VoucherSplitInput> requested,
        Guid? notAccountId,
        CancellationToken cancellationToken)
    {
        var splits = new List<PlannedSplit>();

        // Zero-amount lines are skipped before rounding, so blank rows in a form are ignored
        // instead of being rejected.
        foreach (var line in (requested ?? []).Where(l => l.Amount != 0))
        {
            // Math.Round on a decimal rounds half to even, so 12.345 becomes 12.34 and 12.355
            // becomes 12.36.
            var amount = Math.Round(line.Amount, 2);
            if (amount < 0) return (null, "Line amounts can't be negative.");

            var (account, error) = await ResolvePostableAsync(companyId, line.AccountId, cancellationToken);
            if (account is null) return (null, error);
            // notAccountId is the account on the other side of the voucher; an expense claim
            // passes null, so any postable account is allowed there.
            if (account.Id == notAccountId)
                return (null, $"{account.Code} {account.Name} can't be on both sides.");

            splits.Add(new PlannedSplit(account, amount, line.Narration, line.CostCentreId));
        }

        return (splits, null);
    }

    /// <summary>
    /// A debit note and a credit note, against the invoices it cancels.
    /// </summary>
    private async Task<(Plan? Plan, string? Error)> PrepareNoteAsync(
        Guid companyId,
        VoucherKind kind,
        SaveVoucherCommand request,
        DateTime date,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
    {
        // Decides which side the party line falls on: customer credit notes and supplier debit
        // notes credit the party, and the others debit it.
        var lower = LowersBalance(kind, request.Party);

        (ChartOfAccount? party, string? error) = request.Party switch
        {
            VoucherParty.Customer => await ResolveCustomerAsync(companyId, request.PartyId, cancellationToken),
            VoucherParty.Supplier => await ResolveSupplierAsync(companyId, request.PartyId, cancellationToken),
            _ => (null, "A debit or credit note is against a customer or a supplier.")
        };
        if (party is null) return (null, error);

        // Each invoice line is a debit on a debit note and a credit otherwise.
        var noteHolds = DebitsParty(kind) ? VoucherEffect.Debit : VoucherEffect.Credit;
        // Null means the allocations failed the check, and its message is returned. An empty list
        // is valid but is refused just below, because a note must name an invoice.
        var (allocations, completeError) = await RequireCompleteAllocationsAsync(
            companyId, request.Allocations ?? [], party, date, alreadyApplied, cancellationToken);
        if (allocations is null) return (null, completeError);
        if (allocations.Count == 0)
            return (null, $"A {KindName(kind).ToLowerInvariant()} must be against the invoice it cancels.");

        // When the note comes from an invoice or bill, it is refused if a live credit note already
        // settles that source. Only credit notes are counted, whatever kind this note is.
        if (request.SourceType?.Trim().ToLowerInvariant() is "invoice" or "bill"
            && request.SourceId is not null
            && await _context.Vouchers
                .IgnoreQueryFilters()
                .AnyAsync(v =>
                    v.CompanyId == companyId
                    && v.Kind == VoucherKind.CreditNote
                    && v.SettlesVoucherId == request.SourceId
                    && !v.IsCancelled
                    && !v.IsDeleted,
                    cancellationToken))
        {
            return (null, $"{request.Reference} has been changed once with a credit note — "
                + "you can't apply two to it. Reverse this one and start again.");
        }

        var lines = new List<PlannedJournalLine>();
        var total = 0M;

        foreach (var allocation in allocations)
        {
            // Finds the invoice's journal entry only to describe it; without one, the line reads
            // "Against the invoice" and carries no code.
            var entry = await _context.JournalEntries.AsNoTracking()
                .Where(e => e.CompanyId == companyId && e.ReferenceType == allocation.InvoiceType && e.ReferenceId == allocation.InvoiceId)
                .Select(e => new { Number = e.EntryNumber })
                .FirstOrDefaultAsync(cancellationToken);

            // Keeps the sales or purchase invoice id on the line, which is what AppliedByInvoice
            // later groups by.
            lines.Add(new PlannedJournalLine(null, noteHolds, allocation.Amount,
                $"Against {(entry is null ? "the invoice" : $"{allocation.InvoiceType} {entry.Number}")}",
                null, entry is null ? null : CompanyCodes.Format(entry.Number),
                allocation.SalesInvoiceId, allocation.PurchaseInvoiceId));

            // When goods went back, a stock line is added on the opposite side of the invoice
            // line, for the amount NoteGoodsAsync returns.
            var goods = await NoteGoodsAsync(companyId, kind, allocation, cancellationToken);

            if (goods is not null)
            {
                lines.Add(new PlannedJournalLine(null, noteHolds == VoucherEffect.Debit ? VoucherEffect.Credit : VoucherEffect.Debit,
                    goods.Value.Amount, $"Stock {(kind == VoucherKind.DebitNote ? "given back" : "taken back")}", null));
            }

            // Only allocation amounts add to the total; stock lines don't. Allocations of 100 and
            // 50 give a party line of 150.
            total += allocation.Amount;
        }

        // One party line balances all invoice lines. Its narration is the reference, or the
        // narration when the reference is null.
        lines.Add(new PlannedJournalLine(party,
            lower ? VoucherEffect.Credit : VoucherEffect.Debit,
            total, request.Reference ?? request.Narration, null));

        return (new Plan(VoucherMode.Voucher, date, request.Party, party.Id,
            party.Name, null, null, allocations, lines, total,
            request.Reference, request.Narration, []), null);
    }

    /// <summary>
    /// Money moved between two of the company's cash or bank accounts.
    /// </summary>
    private async Task<(Plan? Plan, string? Error)> PrepareTransferAsync(
        Guid companyId, SaveVoucherCommand request, DateTime date, CancellationToken cancellationToken)
    {
        // Both accounts must come from the company's eligible cash and bank accounts, so an id
        // from outside that list is treated as not chosen.
        var eligible = await BankAccounts.GetEligibleAsync(_context, companyId, cancellationToken);
        var source = eligible.FirstOrDefault(a => request.CashBankAccountId is not null && a.Id == request.CashBankAccountId);
        var destination = eligible.FirstOrDefault(a => request.ToAccountId is not null && a.Id == request.ToAccountId);

        if (source is null) return (null, "Choose the cash or bank account the money comes out of.");
        if (destination is null) return (null, "Choose the cash or bank account the money goes into.");
        if (source.Id == destination.Id) return (null, "Choose two different accounts.");

        // Rejects any payment-method value that is not a member of the enum.
        if (!Enum.IsDefined(request.PaymentMethod))
            return (null, "Choose how the money was moved.");

        var amount = Math.Round(request.Amount, 2);
        // Rounding comes first, so 0.004 becomes 0 and is refused.
        if (amount <= 0) return (null, "Amount must be greater than zero.");

        // The destination is stored as the party account, and the display name reads "source →
        // destination".
        return (new Plan(VoucherMode.Voucher, date, VoucherParty.Account, destination.Id,
            $"{source.Name} → {destination.Name}", source, destination, [], [],
            amount, request.Reference, request.Narration, [], 0, request.PaymentMethod), null);
    }

    /// <summary>
    /// An employee who paid for something on expenses. The expense itself is charged to its accounts.
    /// </summary>
    private async Task<(Plan? Plan, string? Error)> PrepareClaimAsync(
        Guid companyId, SaveVoucherCommand request, DateTime date, CancellationToken cancellationToken)
    {
        // Binds the nullable id to employeeId, or stops when none was sent.
        if (request.EmployeeId is not { } employeeId) return (null, "Choose the employee who paid.");

        // Only the name is loaded; a deleted employee or one from another company is "not found".
        var employee = await _context.Employees.AsNoTracking()
            .Where(e => e.Id == employeeId && e.CompanyId == companyId && !e.IsDeleted)
            .Select(e => e.Name)
            .FirstOrDefaultAsync(cancellationToken);
        if (employee is null) return (null, "Employee not found.");

        var (splits, error) = await PrepareSplitsAsync(companyId, request.Splits, null, cancellationToken);
        if (splits is null) return (null, error);
        if (splits.Count == 0) return (null, "Add at least one expense line with an amount.");

        // The tax is rounded like the lines, so 7.125 becomes 7.12 before the negative check.
        var salesTax = Math.Round(request.SalesTax, 2);
        if (salesTax < 0) return (null, "Sales tax can't be negative.");

        // A claim that has been paid in part can't be saved for less than what was paid.
        if (request.VoucherId is { } claimId)
        {
            // Sums the live vouchers that settle this claim. Only an existing claim has a
            // VoucherId, so a new claim skips this check.
            var settled = await _context.Vouchers.AsNoTracking()
                .Where(v => v.SettlesVoucherId == claimId && !v.IsCancelled && !v.IsDeleted)
                .SumAsync(v => v.Amount, cancellationToken);

            // Lines of 300 plus tax of 45 give 345; if 400 has been paid, saving is refused.
            if (splits.Sum(s => s.Amount) + salesTax < settled)
                return (null, $"{settled:N2} of this claim has been paid already; it can't be less than that.");
        }

        // The claim's amount is the line total plus tax, and the first split's account fills the
        // second account slot of the plan.
        return (new Plan(VoucherMode.Voucher, date, VoucherParty.Employee, employeeId,
            employee, null, splits[0].Account, [], [], splits.Sum(s => s.Amount) + salesTax,
            request.Reference, request.Narration, splits, 0, default, request.PayeeName) { EmployeeId = employeeId, SalesTax = salesTax }, null);
    }
}
