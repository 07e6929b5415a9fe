/*
 * Builds two pieces of the financial report handler: the set of document ids linked to one
 * customer or supplier, and a single journal entry laid out as a debit/credit table. The party
 * lookup queries each document table in turn, filtered by company and party, and merges the ids
 * into one set. The entry view loads the entry, then its lines, then optionally the document it
 * references, and packs everything into a ReportTable with a source link and a description.
 * Describe turns an entry type into the label shown in the entry's subtitle.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    // Every ledger-touching document posted against one party (customer or supplier).
    private async Task<HashSet<Guid>> PartyDocumentsAsync(Guid companyId, PartyKind kind, Guid partyId, CancellationToken ct)
    {
        // The party's own id is part of the result alongside its documents' ids; the HashSet drops
        // any id that turns up in more than one query.
        var docs = new HashSet<Guid> { partyId };
        // Any kind other than Customer takes the supplier branch.
        if (kind == PartyKind.Customer)
        {
            // Each query runs only after the previous await finishes, so the queries hit the
            // context one at a time.
            docs.UnionWith(await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.CustomerId == partyId)
                .Select(i => i.Id).ToListAsync(ct));
            docs.UnionWith(await _context.CustomerReceipts.AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.CustomerId == partyId)
                .Select(r => r.Id).ToListAsync(ct));
            docs.UnionWith(await _context.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId && n.CustomerId == partyId)
                .Select(n => n.Id).ToListAsync(ct));
            docs.UnionWith(await _context.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.CustomerId == partyId)
                .Select(r => r.Id).ToListAsync(ct));
            docs.UnionWith(await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.CustomerId == partyId)
                .Select(v => v.Id).ToListAsync(ct));
        }
        else
        {
            docs.UnionWith(await _context.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.SupplierId == partyId)
                .Select(i => i.Id).ToListAsync(ct));
            docs.UnionWith(await _context.SupplierPayments.AsNoTracking()
                .Where(p => p.CompanyId == companyId && p.SupplierId == partyId)
                .Select(p => p.Id).ToListAsync(ct));
            docs.UnionWith(await _context.SupplierReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.SupplierId == partyId)
                .Select(r => r.Id).ToListAsync(ct));
            docs.UnionWith(await _context.SupplierDebitNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId && n.SupplierId == partyId)
                .Select(n => n.Id).ToListAsync(ct));
            docs.UnionWith(await _context.ExchangeAdjustments.AsNoTracking()
                .Where(a => a.CompanyId == companyId && a.SupplierId == partyId)
                .Select(a => a.Id).ToListAsync(ct));
            docs.UnionWith(await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.SupplierId == partyId)
                .Select(v => v.Id).ToListAsync(ct));
            docs.UnionWith(await _context.FixedAssets.AsNoTracking()
                .Where(a => a.CompanyId == companyId && a.SupplierId == partyId)
                .Select(a => a.Id).ToListAsync(ct));
            docs.UnionWith(await _context.FixedAssetMaintenances.AsNoTracking()
                .Where(m => m.CompanyId == companyId && m.SupplierId == partyId)
                .Select(m => m.Id).ToListAsync(ct));
            // Only the first element of each returned tuple is used, for its document id.
            var landedCosts = await LandedCharges.OwedToAsync(_context, companyId, partyId, true, ct);
            docs.UnionWith(landedCosts.Select(x => x.Item1.Id));
        }
        return docs;
    }

    private async Task<Result<ReportTable>> EntryAsync(Guid companyId, Guid entryId, CancellationToken ct)
    {
        // A deleted entry, or one belonging to another company, gets the same failure as a missing
        // id.
        var entry = await _context.JournalEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == entryId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (entry is null) return Result.Failure<ReportTable>("Entry not found.");

        // Lines are filtered by entry id alone; the company scope comes from the entry check
        // above.
        var lines = await _context.JournalEntryLines.AsNoTracking().Where(l => l.JournalEntryId == entryId).ToListAsync(ct);
        // Sorting by debit descending puts the largest debit first and credit-only lines last.
        // Zero amounts become null so that cell stays blank. For example, lines debit 500 and
        // credit 500 give rows [500, blank] then [blank, 500].
        var rows = lines.OrderByDescending(l => l.DebitAmount).Select(l =>
            new ReportRow(
                l.AccountCode,
                l.AccountName + (string.IsNullOrWhiteSpace(l.Description) ? "" : " — " + l.Description),
                0,
                ReportRowStyle.Detail,
                [l.DebitAmount == 0 ? null : l.DebitAmount, l.CreditAmount == 0 ? null : l.CreditAmount],
                AccountId: l.AccountId))
            .ToList();
        // The total sums the raw amounts, zeros included, so the example above totals [500, 500].
        rows.Add(new ReportRow(null, "Total", 0, ReportRowStyle.Total, [lines.Sum(l => l.DebitAmount), lines.Sum(l => l.CreditAmount)]));

        var source = new ReportSource(entry.Id, entry.EntryNumber, entry.ReferenceType, entry.ReferenceId, entry.ReferenceNumber);
        // When ReferenceNumber is null, no separator or reference is appended to the subtitle.
        var references = entry.ReferenceNumber is null ? "" : " · " + entry.ReferenceNumber;
        // The reference number leads the title only when it is non-empty; with reference "INV-7"
        // and entry number 12 the title is "INV-7 — entry 12", otherwise "Entry 12".
        var title = entry.ReferenceNumber is { Length: > 0 } ? entry.ReferenceNumber + " — entry " + entry.EntryNumber : "Entry " + entry.EntryNumber;
        // The subtitle shows the date as day, abbreviated month and four-digit year, then the type
        // label, then any reference.
        var asOf = $"{entry.EntryDate:dd MMM yyyy} · {Describe(entry.EntryType)}{references}";

        // Uses the batch lookup with a single id; if that id is absent from the result,
        // GetValueOrDefault yields null rather than throwing.
        var document = entry.ReferenceId is { } refId
            ? (await LedgerDocuments.ByIdAsync(_context, companyId, new Guid?[] { refId }, ct)).GetValueOrDefault(refId)
            : null;
        var owned = await LedgerDocuments.ShowNamesAsync(_context, companyId, ct);
        // The table has two value columns, Debit and Credit, in the same order as each row's value
        // array.
        return Result.Success(new ReportTable(
            FinancialReportKind.Entry, title, asOf,
            new[] { "Debit", "Credit" }, rows,
            LedgerDocuments.Describe(entry.Description, document, owned), Crumbs: true, Source: source));
    }

    /// <summary>
    /// Any type not listed, including values added to the enum later, falls back to "Journal
    /// entry".
    /// </summary>
    private static string Describe(JournalEntryType type) => type switch
    {
        JournalEntryType.SalesInvoice => "Sales invoice",
        JournalEntryType.SalesReturn => "Sales return",
        JournalEntryType.CustomerReceipt => "Customer receipt",
        JournalEntryType.PurchaseInvoice => "Purchase invoice",
        JournalEntryType.PurchaseReturn => "Purchase return",
        JournalEntryType.SupplierPayment => "Supplier payment",
        JournalEntryType.StockAdjustment => "Stock adjustment",
        JournalEntryType.OpeningBalance => "Opening balance",
        JournalEntryType.YearClosing => "Year-end closing",
        JournalEntryType.CollectorRemittance => "Collector remittance",
        JournalEntryType.BankDeposit => "Bank deposit",
        JournalEntryType.ExpensePayment => "Expense payment",
        JournalEntryType.CreditCardCharge => "Credit card charge",
        JournalEntryType.CardPayment => "Credit card payment",
        JournalEntryType.CreditNote => "Credit note",
        JournalEntryType.ReceiptVoucher => "Receipt voucher",
        JournalEntryType.PaymentVoucher => "Payment voucher",
        JournalEntryType.JournalVoucher => "Journal voucher",
        JournalEntryType.ExchangeGainLoss => "Exchange gain / loss",
        JournalEntryType.DebitNote => "Debit note",
        JournalEntryType.DebitNoteVoucher => "Debit note voucher",
        JournalEntryType.CreditNoteVoucher => "Credit note voucher",
        JournalEntryType.TransferVoucher => "Transfer voucher",
        JournalEntryType.ExpenseClaim => "Expense claim",
        _ => "Journal entry",
    };
}
