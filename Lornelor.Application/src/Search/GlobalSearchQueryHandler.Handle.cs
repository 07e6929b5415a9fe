/*
 * Runs one company-scoped search across vouchers, sales invoices, purchase invoices, journal
 * entries, post-dated cheques, customers, suppliers, products and chart-of-accounts rows, and
 * returns a flat list of SearchHitDto. Handle turns the text into one lowercase LIKE pattern and a
 * per-kind cap. For each document kind it first collects ids from line tables and, when AmountIn
 * finds a figure, from totals equal to it. Those id lists then become extra OR conditions on the
 * header query. Hits are appended kind by kind, each block ordered by its own key and capped, so
 * the result keeps that block order and holds at most nine times the cap.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Search;

public sealed partial class GlobalSearchQueryHandler : IRequestHandler<GlobalSearchQuery, Result<IReadOnlyList<SearchHitDto>>>
{
    /// <summary>
    /// Every block reads through the shared _db context with AsNoTracking, so nothing is tracked or
    /// saved. The awaits run one after another on the same context and are never started in
    /// parallel.
    /// </summary>
    public async Task<Result<IReadOnlyList<SearchHitDto>>> Handle(GlobalSearchQuery request, CancellationToken ct)
    {
        // With no company id in scope, the handler returns whatever MissingCompany produces and
        // runs no query at all.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SearchHitDto>>();

        // A null Text is treated as empty, and trimming happens before the length check. So "  a
        // " counts as one character and returns an empty success rather than scanning every table.
        var text = (request.Text ?? string.Empty).Trim();
        if (text.Length < 2)
            return Result.Success<IReadOnlyList<SearchHitDto>>(Array.Empty<SearchHitDto>());

        // The amount is parsed from the trimmed text once and shared by the voucher, sales
        // invoice, bill and journal blocks. When it has no value, every amount branch is skipped.
        var amount = AmountIn(text);
        // EF SQL translation is case-whatever the collation is; LIKE on SQLite is
        // case-insensitive for ASCII which is exactly the user experience we want.
        var like = "%" + text.ToLower() + "%";
        // The cap applies to each kind separately. For example, TakeEach 0 becomes 5, 500 becomes
        // 200, and 50 stays 50.
        var take = Math.Clamp(request.TakeEach, 5, 200);

        // Every block below appends to this list in turn, which fixes the order in which kinds
        // appear in the result.
        var hits = new List<SearchHitDto>();

        // ---- Vouchers ----------------------------------------------------
        var lineMatches = await _db.VoucherLines
            .AsNoTracking()
            .Where(l =>
                EF.Functions.Like((l.Narration ?? "").ToLower(), like) ||
                EF.Functions.Like((l.DocumentNumber ?? "").ToLower(), like) ||
                EF.Functions.Like((l.AccountName ?? "").ToLower(), like))
            .Select(l => new { l.VoucherId, l.Narration, l.AccountName, l.DocumentNumber })
            .Take(take * 5)
            .ToListAsync(ct);

        // Line rows are capped at five times the cap before ids are deduplicated. With take 20, up
        // to 100 matching lines yield at most 20 distinct voucher ids, and several lines of one
        // voucher use up only one id.
        var lineVoucherIds = lineMatches
            .Select(l => l.VoucherId)
            .Distinct()
            .Take(take)
            .ToList();

        // Line text per voucher, so the hit snippet can show matched lines (e.g.
        // "Delivery charges") rather than a generic account list.
        var voucherLineText = lineMatches
            .GroupBy(l => l.VoucherId)
            .ToDictionary(
                g => g.Key,
                g => string.Join("; ", g
                    .Select(l => Join(l.Narration, l.AccountName, l.DocumentNumber))
                    .Where(t => t.Length > 0)
                    .Distinct()
                    .Take(3)));

        // A numeric search also matches a voucher whose *total* equals that
        // figure — otherwise knowing "45000" only finds a two-sided 45000 entry,
        // never the cash-out/payment voucher a person is actually after.
        var amountVoucherIds = new List<Guid>();
        // The figure must equal the voucher's Amount exactly. Partial matches like the LIKE
        // pattern are not used here.
        if (amount.HasValue)
        {
            var a = amount.Value;
            // Every voucher's Id and Amount for the company is loaded into memory, and the
            // comparison runs there, not in SQL.
            var totals = await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .Select(v => new { v.Id, v.Amount })
                .ToListAsync(ct);
            // No ordering is applied before Take, so when more than the cap share the figure,
            // which ones are kept follows the order the rows came back in.
            amountVoucherIds = totals.Where(v => v.Amount == a)
                .Select(v => v.Id)
                .Take(take)
                .ToList();
        }

        // Both id lists become IN conditions, and an empty list adds no matches. Ordering by
        // VoucherDate descending before Take keeps the newest matches when more than the cap
        // qualify.
        var raw = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && (
                EF.Functions.Like(v.VoucherNumber.ToLower(), like) ||
                EF.Functions.Like((v.Reference ?? "").ToLower(), like) ||
                EF.Functions.Like((v.Narration ?? "").ToLower(), like) ||
                EF.Functions.Like((v.PayeeName ?? "").ToLower(), like) ||
                // The account/line the voucher touches, too — so "wh [account]" finds the
                // voucher even when the word is on the debit line, not in the narration.
                lineVoucherIds.Contains(v.Id) ||
                amountVoucherIds.Contains(v.Id)))
            .OrderByDescending(v => v.VoucherDate)
            .Take(take)
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.Kind, v.VoucherDate, v.Amount,
                v.Narration, v.Reference, v.PayeeName,
                v.CustomerId, v.SupplierId, v.IsCancelled
            })
            .ToListAsync(ct);

        // CustomerId and SupplierId are nullable, and OfType<Guid> drops the nulls, so a voucher
        // with neither party adds no ids.
        var partyIds = raw.SelectMany(v => new[] { v.CustomerId, v.SupplierId }).OfType<Guid>().Distinct().ToList();
        // Customers and suppliers are both looked up with the same mixed id list. Each table
        // returns only the ids it holds.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => partyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => partyIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(ct);
        // Names from both tables are merged into one lookup keyed by party id.
        var partyNames = customers.Concat(suppliers).ToDictionary(x => x.Id, x => x.Name);

        // The voucher subtitle is built from the kind name, payee, reference and narration.
        hits.AddRange(raw.Select(v => new SearchHitDto(
            Kind: SearchHitKind.Voucher,
            Id: v.Id,
            Title: v.VoucherNumber,
            Subtitle: Join(v.Kind.ToString(), v.PayeeName, v.Reference, v.Narration),
            Date: v.VoucherDate,
            Amount: v.Amount,
            VoucherKind: v.Kind,
            SourceEntityId: null)));

        // ---- Sales invoices ---------------------------------------------
        // The name is denormalised onto the invoice, so it's searchable straight from
        // the header — but a document can equally be found from any line, so lines union.
        var itemInvoiceIds = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l =>
                EF.Functions.Like(l.ProductName.ToLower(), like) ||
                EF.Functions.Like(l.ProductCode.ToLower(), like))
            .Select(l => l.SalesInvoiceId)
            .Distinct()
            .Take(take)
            .ToListAsync(ct);

        // Sales invoice totals are matched the same way as vouchers, against TotalAmount and
        // within the current company.
        var amountInvoiceIds = new List<Guid>();
        if (amount.HasValue)
        {
            var a = amount.Value;
            var totals = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, i.TotalAmount })
                .ToListAsync(ct);
            // Equality is exact, and the first cap-many matches in returned order are kept.
            amountInvoiceIds = totals.Where(i => i.TotalAmount == a).Select(i => i.Id).Take(take).ToList();
        }

        // The header query ORs eight text columns with the line-derived and amount-derived ids.
        // The newest invoice dates come first, up to the cap.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && (
                EF.Functions.Like(i.InvoiceNumber.ToLower(), like) ||
                EF.Functions.Like(i.CustomerName.ToLower(), like) ||
                EF.Functions.Like((i.Description ?? "").ToLower(), like) ||
                EF.Functions.Like((i.CustomerOrderNumber ?? "").ToLower(), like) ||
                EF.Functions.Like((i.DeliveryChallanNumber ?? "").ToLower(), like) ||
                EF.Functions.Like((i.BuiltyNumber ?? "").ToLower(), like) ||
                EF.Functions.Like((i.Transporter ?? "").ToLower(), like) ||
                EF.Functions.Like((i.FbrInvoiceNumber ?? "").ToLower(), like) ||
                itemInvoiceIds.Contains(i.Id) ||
                amountInvoiceIds.Contains(i.Id)))
            .OrderByDescending(i => i.InvoiceDate)
            .Take(take)
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.CustomerName, i.InvoiceDate, i.TotalAmount, i.Status, i.Description
            })
            .ToListAsync(ct);

        // The subtitle joins the customer name, the invoice status as text and the description.
        hits.AddRange(invoices.Select(i => new SearchHitDto(
            Kind: SearchHitKind.SalesInvoice,
            Id: i.Id,
            Title: i.InvoiceNumber,
            Subtitle: Join(i.CustomerName, i.Status.ToString(), i.Description),
            Date: i.InvoiceDate,
            Amount: i.TotalAmount,
            VoucherKind: null,
            SourceEntityId: null)));

        // ---- Purchase invoices / Bills -----------------------------------

        // A purchase invoice can be found from any of its lines, so union those.
        var billItemIds = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l =>
                EF.Functions.Like(l.ProductName.ToLower(), like) ||
                EF.Functions.Like(l.ProductCode.ToLower(), like))
            .Select(l => l.PurchaseInvoiceId)
            .Distinct()
            .Take(take)
            .ToListAsync(ct);

        // Bills repeat the invoice amount pattern on PurchaseInvoices.TotalAmount.
        var amountBillIds = new List<Guid>();
        if (amount.HasValue)
        {
            var a = amount.Value;
            var totals = await _db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, i.TotalAmount })
                .ToListAsync(ct);
            amountBillIds = totals.Where(i => i.TotalAmount == a).Select(i => i.Id).Take(take).ToList();
        }

        // The supplier is matched by joining out to its Name. Only ever a handful of
        // ids, so it stays out of the projection over the whole bill set.
        var supplierIdsByName = await _db.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && EF.Functions.Like(s.Name.ToLower(), like))
            .Select(s => s.Id)
            .ToListAsync(ct);

        // A bill qualifies by document number, supplier bill number, notes, a supplier whose name
        // matched, one of its lines, or its total. The newest invoice dates are kept, up to the
        // cap.
        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && (
                EF.Functions.Like(i.DocumentNumber.ToLower(), like) ||
                EF.Functions.Like((i.SupplierBillNumber ?? "").ToLower(), like) ||
                EF.Functions.Like((i.Notes ?? "").ToLower(), like) ||
                supplierIdsByName.Contains(i.SupplierId) ||
                billItemIds.Contains(i.Id) ||
                amountBillIds.Contains(i.Id)))
            .OrderByDescending(i => i.InvoiceDate)
            .Take(take)
            .Select(i => new
            {
                i.Id, i.DocumentNumber, i.SupplierId, i.InvoiceDate,
                i.TotalAmount, i.SupplierBillNumber, i.Notes
            })
            .ToListAsync(ct);

        // Only the suppliers of the bills actually returned are looked up, so the name query stays
        // as small as the bill list.
        var billSuppliers = bills.Select(b => b.SupplierId).Distinct().ToList();
        var supplierNames = await _db.Suppliers.AsNoTracking()
            .Where(s => billSuppliers.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // GetValueOrDefault yields null when a bill's supplier id has no row in the lookup, and
        // the subtitle is then built without a name.
        hits.AddRange(bills.Select(b => new SearchHitDto(
            Kind: SearchHitKind.PurchaseInvoice,
            Id: b.Id,
            Title: b.DocumentNumber,
            Subtitle: Join(supplierNames.GetValueOrDefault(b.SupplierId), b.SupplierBillNumber, b.Notes),
            Date: b.InvoiceDate,
            Amount: b.TotalAmount,
            VoucherKind: null,
            SourceEntityId: null)));

        // ---- Journal entries ---------------------------------------------
        // Lines are matched too, so someone who half-remembers a line's narration
        // still lands on the entry instead of seeing "nothing found".
        var entryLineMatches = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => EF.Functions.Like((l.Description ?? "").ToLower(), like))
            .Select(l => new { l.JournalEntryId, l.Description, l.AccountName })
            .Take(take * 5)
            .ToListAsync(ct);
        // As with voucher lines, up to five times the cap of line rows are reduced to at most the
        // cap of distinct entry ids. This list is appended to below when an amount is present.
        var lineEntryIds = entryLineMatches
            .Select(l => l.JournalEntryId)
            .Distinct()
            .Take(take)
            .ToList();
        // Each entry keeps at most three distinct non-empty description-and-account snippets,
        // joined with "; ". These appear in the entry's subtitle.
        var entryLineText = entryLineMatches
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => string.Join("; ", g.Select(l => Join(l.Description, l.AccountName)).Where(t => t.Length > 0).Distinct().Take(3)));

        // A numeric search also matches an entry carrying that figure — knowing
        // "45000" then finds the voucher/bill behind the figure, not just a
        // two-sided 45000 entry you didn't ask after.
        if (amount.HasValue)
        {
            var a = amount.Value;
            // This query is never materialised on its own. It is composed into the next query, so
            // the company filter becomes a subquery in SQL.
            var companyEntries = _db.JournalEntries.AsNoTracking()
                .Where(j => j.CompanyId == companyId)
                .Select(j => j.Id);
            // All debit and credit figures for the company's lines are loaded, and the comparison
            // runs in memory.
            var totals = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => companyEntries.Contains(l.JournalEntryId))
                .Select(l => new { l.JournalEntryId, l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct);
            // An entry matches when any one line carries the figure on either side. Its id may
            // already be in the list from a text match, which only repeats a value inside the IN
            // condition.
            lineEntryIds.AddRange(totals
                .Where(l => l.DebitAmount == a || l.CreditAmount == a)
                .Select(l => l.JournalEntryId)
                .Distinct()
                .Take(take));
        }

        // Entries qualify by description, number, reference or the collected line ids. The newest
        // entry dates come first, up to the cap.
        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(j => j.CompanyId == companyId && (
                EF.Functions.Like(j.Description.ToLower(), like) ||
                EF.Functions.Like(j.EntryNumber.ToLower(), like) ||
                EF.Functions.Like((j.ReferenceNumber ?? "").ToLower(), like) ||
                lineEntryIds.Contains(j.Id)))
            .OrderByDescending(j => j.EntryDate)
            .Take(take)
            .Select(j => new
            {
                j.Id, j.EntryNumber, j.EntryDate, j.Description, j.ReferenceNumber
            })
            .ToListAsync(ct);

        var entryIds = entries.Select(e => e.Id).ToList();
        // This loads the lines of every entry kept, with account and both amounts.
        var entryLines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => entryIds.Contains(l.JournalEntryId))
            .Select(l => new
            {
                l.JournalEntryId,
                l.AccountId,
                l.DebitAmount,
                l.CreditAmount
            })
            .ToListAsync(ct);

        var entryLinesByEntry = entryLines
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Journal hits carry no Amount. Their subtitle ends with the matched line snippets from
        // entryLineText, or nothing when only the header matched.
        hits.AddRange(entries.Select(e => new SearchHitDto(
            Kind: SearchHitKind.JournalEntry,
            Id: e.Id,
            Title: e.EntryNumber,
            Subtitle: Join(e.Description, e.ReferenceNumber, entryLineText.GetValueOrDefault(e.Id)),
            Date: e.EntryDate,
            Amount: null,
            VoucherKind: null,
            SourceEntityId: null)));

        // ---- Cheques -------------------------------------------------------
        // A cheque is findable from its number, party, bank or note alone — for a
        // person who remembers the party but not the document number.
        var cheques = (await _db.PostDatedCheques.AsNoTracking()
                .Where(c => c.CompanyId == companyId)
                .Select(c => new
                {
                    c.Id, c.ChequeNumber, c.PartyName, c.BankName, c.Notes, c.ChequeDate,
                    c.Amount, c.Status, c.Direction
                })
                .ToListAsync(ct))
            .Where(c =>
                (c.ChequeNumber ?? "").Contains(text, StringComparison.OrdinalIgnoreCase) ||
                (c.PartyName ?? "").Contains(text, StringComparison.OrdinalIgnoreCase) ||
                (c.BankName ?? "").Contains(text, StringComparison.OrdinalIgnoreCase) ||
                (c.Notes ?? "").Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(take);

        // Received from a party (Receivable) vs issued to one (Payable) is the
        // difference between "we hold this" and "we owe this" — labelled plainly.
        hits.AddRange(cheques.Select(c => new SearchHitDto(
            Kind: SearchHitKind.Cheque,
            Id: c.Id,
            Title: c.ChequeNumber,
            Subtitle: Join(c.PartyName, c.Direction == ChequeDirection.Receivable ? "received" : "issued", c.Status.ToString().ToLowerInvariant(), c.BankName),
            Date: c.ChequeDate,
            Amount: c.Amount,
            VoucherKind: null,
            SourceEntityId: null)));

        // ---- Customers ----------------------------------------------------
        hits.AddRange((await _db.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId && (
                    EF.Functions.Like(c.Name.ToLower(), like) ||
                    EF.Functions.Like(c.Code.ToLower(), like) ||
                    EF.Functions.Like((c.Phone ?? "").ToLower(), like) ||
                    EF.Functions.Like((c.NTNCNIC ?? "").ToLower(), like) ||
                    EF.Functions.Like((c.Address ?? "").ToLower(), like)))
                .OrderBy(c => c.Name)
                .Take(take)
                .Select(c => new { c.Id, c.Name, c.Code, c.Phone, c.OutstandingBalance })
                .ToListAsync(ct))
            .Select(c => new SearchHitDto(
                SearchHitKind.Customer,
                c.Id,
                c.Name,
                Join(c.Code, c.Phone),
                null,
                c.OutstandingBalance,
                null,
                null)));

        // ---- Suppliers ----------------------------------------------------
        hits.AddRange((await _db.Suppliers.AsNoTracking()
                .Where(s => s.CompanyId == companyId && (
                    EF.Functions.Like(s.Name.ToLower(), like) ||
                    EF.Functions.Like(s.Code.ToLower(), like) ||
                    EF.Functions.Like((s.Phone ?? "").ToLower(), like) ||
                    EF.Functions.Like((s.NTNCNIC ?? "").ToLower(), like) ||
                    EF.Functions.Like((s.Address ?? "").ToLower(), like)))
                .OrderBy(s => s.Name)
                .Take(take)
                .Select(s => new { s.Id, s.Name, s.Code, s.Phone, s.OutstandingBalance })
                .ToListAsync(ct))
            .Select(s => new SearchHitDto(
                SearchHitKind.Supplier,
                s.Id,
                s.Name,
                Join(s.Code, s.Phone),
                null,
                s.OutstandingBalance,
                null,
                null)));

        // ---- Products -----------------------------------------------------
        hits.AddRange((await _db.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId && (
                    EF.Functions.Like(p.Name.ToLower(), like) ||
                    EF.Functions.Like(p.Code.ToLower(), like) ||
                    EF.Functions.Like((p.Barcode ?? "").ToLower(), like)))
                .OrderBy(p => p.Name)
                .Take(take)
                .Select(p => new { p.Id, p.Name, p.Code, p.SalePrice })
                .ToListAsync(ct))
            .Select(p => new SearchHitDto(
                SearchHitKind.Product,
                p.Id,
                p.Name,
                p.Code,
                null,
                p.SalePrice,
                null,
                null)));

        // ---- Accounts -----------------------------------------------------
        // The chart of accounts is the other half of the ledger vouchers move, so a
        // search for "cash" or an account code should reach its page too. Group rows
        // are included but flagged, so a person can tell category from a postable account.
        hits.AddRange((await _db.ChartOfAccounts.AsNoTracking()
                .Where(a => a.CompanyId == companyId && (
                    EF.Functions.Like(a.Name.ToLower(), like) ||
                    EF.Functions.Like(a.Code.ToLower(), like)))
                .OrderBy(a => a.Code)
                .Take(take)
                .Select(a => new { a.Id, a.Code, a.Name, a.IsGroup })
                .ToListAsync(ct))
            .Select(a => new SearchHitDto(
                SearchHitKind.Account,
                a.Id,
                $"{a.Code} {a.Name}",
                a.IsGroup ? "group" : "account",
                null,
                null,
                null,
                a.Id)));

        // The list is returned even when it is empty. An empty list is still a success, the same
        // as for a too-short query.
        return Result.Success<IReadOnlyList<SearchHitDto>>(hits);
    }
}
