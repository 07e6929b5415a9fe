// The second copy that stood in GlobalSearchQueryHandler.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
namespace Lornelor.Application.Features.Search;

    public async Task<Result<IReadOnlyList<SearchHitDto>>> Handle(
        GlobalSearchQuery request, CancellationToken ct)
    {
        // The LIKE pattern wraps the text as typed in % signs, so "abc" becomes "%abc%" and
        // matches anywhere inside a field. The trimmed copy below is what AmountIn reads and what
        // the in-memory cheque filter checks.
        var like = $"%{request.Text}%";
        var companyId = request.CompanyId;
        var text = request.Text.Trim();
        // AmountIn yields a nullable decimal. Every amount match below runs only when it holds a
        // value, through the `is decimal` patterns.
        var amount = AmountIn(text);

        // ---- 0. Lines in any voucher ------------------------------------------
        // A voucher is also found by what it touched: the account it posted to,
        // a line narration or the document a line settled.
        var voucherLines = await _db.VoucherLines.AsNoTracking()
            .Where(l => !l.Voucher.IsCancelled && l.Voucher.CompanyId == companyId
                && ((l.Narration != null && EF.Functions.Like(l.Narration, like))
                    || (l.DocumentNumber != null && EF.Functions.Like(l.DocumentNumber, like))
                    || EF.Functions.Like(l.Account.Name, like)))
            .Select(l => new { l.VoucherId, l.Narration, AccountName = l.Account.Name, l.DocumentNumber })
            .Take(400).ToListAsync(ct);

        // Only the first 400 matching lines are read. A voucher whose matching lines all fall past
        // that cap is not reached through its lines.
        var lineVoucherIds = voucherLines.Select(l => l.VoucherId).Distinct().ToList();

        // For each voucher, each line's narration, account name and document number go through
        // Join; empty results and repeats are dropped and at most three are kept, joined with ";
        // ". For example, lines giving "Cash", "Cash" and "Rent" become "Cash; Rent".
        var voucherLineText = voucherLines
            .GroupBy(l => l.VoucherId)
            .ToDictionary(g => g.Key, g => string.Join("; ", g
                .Select(l => Join(l.Narration, l.AccountName, l.DocumentNumber))
                .Where(t => t.Length > 0)
                .Distinct().Take(3)));

        // A number typed alone is usually the amount of a payment or a receipt —
        // "Rs. 15000" should reach the voucher, not only the journal line behind it.
        var amountVoucherIds = new List<Guid>();
        // The amount match loads the Id and Amount of every uncancelled voucher of the company and
        // compares them in memory with SameAmount; it does not compare in the database query.
        if (amount is decimal a1)
            amountVoucherIds = (await _db.Vouchers.AsNoTracking()
                .Where(v => !v.IsCancelled && v.CompanyId == companyId)
                .Select(v => new { v.Id, v.Amount })
                .ToListAsync(ct))
                .Where(v => SameAmount(v.Amount, a1))
                .Select(v => v.Id)
                .ToList();

        // A voucher is kept when its number, payee, reference, narration or cheque number matches,
        // or when its id came from the line or amount look-ups above. Both id lists are empty when
        // nothing matched that way. The results are newest first and cut to ResultLimit.
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => !v.IsCancelled && v.CompanyId == companyId && (
                EF.Functions.Like(v.VoucherNumber, like) ||
                (v.PayeeName != null && EF.Functions.Like(v.PayeeName, like)) ||
                (v.Reference != null && EF.Functions.Like(v.Reference, like)) ||
                (v.Narration != null && EF.Functions.Like(v.Narration, like))
                || (v.ChequeNumber != null && EF.Functions.Like(v.ChequeNumber, like))
                || lineVoucherIds.Contains(v.Id)
                || amountVoucherIds.Contains(v.Id)))
            .Select(v => new { v.Id, v.VoucherNumber, v.Kind, v.VoucherDate, v.Amount,
                v.PayeeName, v.Reference, v.Narration, v.CustomerId, v.SupplierId, v.IsCancelled })
            .OrderByDescending(v => v.VoucherDate)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // The party a voucher was posted for names it better than the payee typed on it.
        var partyIds = vouchers
            .SelectMany(v => new[] { v.CustomerId, v.SupplierId })
            .OfType<Guid>()
            .Distinct()
            .ToList();

        // Names from both Customers and Suppliers go into one dictionary keyed by id. It holds
        // only the parties the shown vouchers point to, and the voucher hit reads its detail from
        // it.
        var partyNames = (await _db.Customers.AsNoTracking()
                .Where(c => partyIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToListAsync(ct))
            .Concat(await _db.Suppliers.AsNoTracking()
                .Where(s => partyIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name })
                .ToListAsync(ct))
            .ToDictionary(x => x.Id, x => x.Name);

        // These are the ids of invoices with an item whose non-deleted product matches by name or
        // code. Each matching item gives one id, so an invoice can appear more than once; Contains
        // tolerates that. The same list later tags the hit "item matches".
        var itemInvoiceIds = await _db.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.Product != null && !i.Product.IsDeleted &&
                (EF.Functions.Like(i.Product.Name, like) || (i.Product.Code != null && EF.Functions.Like(i.Product.Code, like))))
            .Select(i => i.InvoiceId)
            .ToListAsync(ct);

        // The amount match repeats the voucher pattern: it loads the TotalAmount of every
        // non-deleted invoice of the company and tests it in memory.
        var amountInvoiceIds = new List<Guid>();
        if (amount is decimal a2)
            amountInvoiceIds = (await _db.SalesInvoices.AsNoTracking()
                .Where(i => !i.IsDeleted && i.CompanyId == companyId)
                .Select(i => new { i.Id, i.TotalAmount })
                .ToListAsync(ct))
                .Where(i => SameAmount(i.TotalAmount, a2))
                .Select(i => i.Id)
                .ToList();

        // An invoice is kept when its number, notes invoice number or description matches, or when
        // its id came from the item or amount look-ups. The results are newest first and cut to
        // ResultLimit.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => !i.IsDeleted && i.CompanyId == companyId && (
                EF.Functions.Like(i.InvoiceNumber, like) ||
                (i.NotesInvoiceNumber != null && EF.Functions.Like(i.NotesInvoiceNumber, like)) ||
                (i.Description != null && EF.Functions.Like(i.Description, like)) ||
                itemInvoiceIds.Contains(i.Id) ||
                amountInvoiceIds.Contains(i.Id)))
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.CustomerName, i.InvoiceDate, i.TotalAmount, i.Status, i.Description
            })
            .OrderByDescending(i => i.InvoiceDate)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // These are suppliers whose own name matches. Through them a bill is found by its
        // supplier's name even when the SupplierName field on the bill doesn't match.
        var supplierIdsByName = await _db.Suppliers.AsNoTracking()
            .Where(s => !s.IsDeleted && s.CompanyId == companyId && EF.Functions.Like(s.Name, like))
            .Select(s => s.Id)
            .ToListAsync(ct);

        // The product-item match repeats the invoice one for purchase items; each matching item
        // adds its bill id once.
        var billItemIds = await _db.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.Product != null && !i.Product.IsDeleted &&
                (EF.Functions.Like(i.Product.Name, like) || (i.Product.Code != null && EF.Functions.Like(i.Product.Code, like))))
            .Select(i => i.InvoiceId)
            .ToListAsync(ct);

        // The amount match for bills tests TotalAmount in memory, in the same way as vouchers and
        // invoices.
        var amountBillIds = new List<Guid>();
        if (amount is decimal a3)
            amountBillIds = (await _db.PurchaseInvoices.AsNoTracking()
                .Where(p => !p.IsDeleted && p.CompanyId == companyId)
                .Select(p => new { p.Id, p.TotalAmount })
                .ToListAsync(ct))
                .Where(p => SameAmount(p.TotalAmount, a3))
                .Select(p => p.Id)
                .ToList();

        // A bill is kept on its document number, the supplier's bill number, notes or
        // SupplierName. It is also kept when its id came from the item or amount look-ups, or when
        // its SupplierId is one of the name-matched suppliers.
        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => !p.IsDeleted && p.CompanyId == companyId && (
                EF.Functions.Like(p.DocumentNumber, like) ||
                (p.SupplierBillNumber != null && EF.Functions.Like(p.SupplierBillNumber, like)) ||
                (p.Notes != null && EF.Functions.Like(p.Notes, like)) ||
                (p.SupplierName != null && EF.Functions.Like(p.SupplierName, like)) ||
                billItemIds.Contains(p.Id) ||
                amountBillIds.Contains(p.Id) ||
                supplierIdsByName.Contains(p.SupplierId)))
            .Select(p => new
            {
                p.Id, p.DocumentNumber, p.SupplierId, p.InvoiceDate, p.TotalAmount,
                p.SupplierBillNumber, p.Notes
            })
            .OrderByDescending(p => p.InvoiceDate)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // Supplier names are fetched only for the bills that made the cut. A bill whose supplier
        // isn't found passes null to Join.
        var billSuppliers = bills.Select(b => b.SupplierId).Distinct().ToList();

        var supplierNames = await _db.Suppliers.AsNoTracking()
            .Where(s => billSuppliers.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Reversal entries and entries that were reversed are both left out. A line matches on its
        // entry's description, its own description or its account name, and at most 400 lines are
        // read.
        var journalLines = await _db.JournalLines.AsNoTracking()
            .Where(l => !l.JournalEntry.IsReversal && !l.JournalEntry.IsReversed && l.JournalEntry.CompanyId == companyId && (
                (l.JournalEntry.Description != null && EF.Functions.Like(l.JournalEntry.Description, like)) ||
                (l.Description != null && EF.Functions.Like(l.Description, like)) ||
                EF.Functions.Like(l.Account.Name, like)))
            .Select(l => new { l.JournalEntryId, l.Description, AccountName = l.Account.Name })
            .Take(400)
            .ToListAsync(ct);

        var lineEntryIds = journalLines.Select(l => l.JournalEntryId).Distinct().ToList();

        // Line text per entry is built as for vouchers: description and account name through Join,
        // blanks and repeats dropped, at most three kept, joined with "; ".
        var entryLineText = journalLines
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => string.Join("; ", g
                .Select(l => Join(l.Description, l.AccountName))
                .Where(t => t.Length > 0)
                .Distinct().Take(3)));

        // Amount-matched entry ids are appended after entryLineText is built. An entry found only
        // by an amount on a debit or credit side therefore shows no line text. Repeated ids are
        // harmless to Contains.
        if (amount is decimal a4)
            lineEntryIds.AddRange((await _db.JournalLines.AsNoTracking()
                .Where(l => !l.JournalEntry.IsReversal && !l.JournalEntry.IsReversed && l.JournalEntry.CompanyId == companyId)
                .Select(l => new { l.JournalEntryId, l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct))
                .Where(l => SameAmount(l.DebitAmount, a4) || SameAmount(l.CreditAmount, a4))
                .Select(l => l.JournalEntryId));

        // An entry is kept on its entry number, reference number or description, or when its id
        // came from the line text or line amount matches. The results are newest first and cut to
        // ResultLimit.
        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(e => !e.IsReversal && !e.IsReversed && e.CompanyId == companyId &&
                (EF.Functions.Like(e.EntryNumber, like) ||
                 (e.ReferenceNumber != null && EF.Functions.Like(e.ReferenceNumber, like)) ||
                 (e.Description != null && EF.Functions.Like(e.Description, like)) ||
                 lineEntryIds.Contains(e.Id)))
            .Select(e => new { e.Id, e.EntryNumber, e.EntryDate, e.Description, e.ReferenceNumber })
            .OrderByDescending(e => e.EntryDate)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // These ids fetch every line of the shown entries, not only the lines that matched. The
        // lines give the entry's amount and main account further down.
        var entryIds = entries.Select(e => e.Id).ToList();

        // The account a manual entry hit — shown beside it and opened by it.
        var entryLines = (await _db.JournalLines.AsNoTracking()
            .Where(l => entryIds.Contains(l.JournalEntryId))
            .Select(l => new { l.JournalEntryId, l.AccountId, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct))
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Deleted and blocked accounts are left out. An account matches on its code, name or Urdu
        // name, and the results are ordered by code, not by name.
        var accounts = await _db.Accounts.AsNoTracking()
            .Where(a => !a.IsDeleted && a.CompanyId == companyId && !a.IsBlocked &&
                (EF.Functions.Like(a.Code, like) ||
                 EF.Functions.Like(a.Name, like) ||
                 (a.NameUrdu != null && EF.Functions.Like(a.NameUrdu, like))))
            .Select(a => new { a.Id, a.Code, a.Name, a.IsGroup })
            .OrderBy(a => a.Code)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // A customer matches on name, code or phone and the results are ordered by name; the query
        // for suppliers below is the same.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => !c.IsDeleted && c.CompanyId == companyId && (
                EF.Functions.Like(c.Name, like) ||
                (c.Code != null && EF.Functions.Like(c.Code, like)) ||
                (c.Phone != null && EF.Functions.Like(c.Phone, like))))
            .Select(c => new { c.Id, c.Name, c.Code, c.Phone, c.OutstandingBalance })
            .OrderBy(c => c.Name)
            .Take(ResultLimit)
            .ToListAsync(ct);

        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => !s.IsDeleted && s.CompanyId == companyId && (
                EF.Functions.Like(s.Name, like) ||
                (s.Code != null && EF.Functions.Like(s.Code, like)) ||
                (s.Phone != null && EF.Functions.Like(s.Phone, like))))
            .Select(s => new { s.Id, s.Name, s.Code, s.Phone, s.OutstandingBalance })
            .OrderBy(s => s.Name)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // A product matches on code, name, barcode or Urdu name.
        var products = await _db.Products.AsNoTracking()
            .Where(p => !p.IsDeleted && p.CompanyId == companyId && (
                EF.Functions.Like(p.Code, like) ||
                EF.Functions.Like(p.Name, like) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode, like)) ||
                (p.NameUrdu != null && EF.Functions.Like(p.NameUrdu, like))))
            .Select(p => new { p.Id, p.Name, p.Code, p.SalePrice })
            .OrderBy(p => p.Name)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // The amount clause accepts any cheque within 0.005 of the typed amount: 15000 reaches
        // cheques from 14999.995 to 15000.005. When no amount was read, the clause is false and
        // only the text fields count.
        var cheques = await _db.Cheques.AsNoTracking()
            .Where(c => !c.IsDeleted && c.CompanyId == companyId && (
                EF.Functions.Like(c.ChequeNumber, like) ||
                EF.Functions.Like(c.PartyName, like) ||
                EF.Functions.Like(c.BankName, like) ||
                (c.Notes != null && EF.Functions.Like(c.Notes, like)) ||
                (amount != null && c.Amount >= amount - 0.005m && c.Amount <= amount + 0.005m)))
            .Select(c => new
            {
                c.Id, c.ChequeNumber, c.BankName, c.PartyName, c.Notes,
                c.ChequeDate, c.Amount, c.Status, c.Direction
            })
            .OrderByDescending(c => c.ChequeDate)
            .Take(ResultLimit)
            .ToListAsync(ct);

        // Hits keep section order, not a shared ranking: vouchers, invoices, bills, entries,
        // cheques, customers, suppliers, products and then accounts.
        var hits = new List<SearchHitDto>();

        // Vouchers first — a typed number is most often a voucher number.
        hits.AddRange(vouchers.Select(v => new SearchHitDto(
            SearchHitKind.Voucher, v.Id, v.VoucherNumber,
            Join((v.CustomerId ?? v.SupplierId) is { } pid && partyNames.TryGetValue(pid, out var pname) ? pname : v.PayeeName,
                v.Reference, v.Narration,
                voucherLineText.GetValueOrDefault(v.Id),
                v.IsCancelled ? "cancelled" : null),
            v.VoucherDate, v.Amount, v.Kind, null)));

        // The invoice detail is the customer name, the status, "item matches" when an item brought
        // it in, and the description.
        hits.AddRange(invoices.Select(i => new SearchHitDto(
            SearchHitKind.SalesInvoice, i.Id, i.InvoiceNumber,
            Join(i.CustomerName, i.Status.ToString(),
                itemInvoiceIds.Contains(i.Id) ? "item matches" : null, i.Description),
            i.InvoiceDate, i.TotalAmount, null, null)));

        // The bill detail is the supplier's name, "their bill" and the supplier's own number when
        // one is present, and the notes.
        hits.AddRange(bills.Select(b => new SearchHitDto(
            SearchHitKind.PurchaseInvoice, b.Id, b.DocumentNumber,
            Join(supplierNames.GetValueOrDefault(b.SupplierId),
                b.SupplierBillNumber is null ? null : $"their bill {b.SupplierBillNumber}", b.Notes),
            b.InvoiceDate, b.TotalAmount, null, null)));

        hits.AddRange(entries.Select(e =>
        {
            // An entry with no fetched lines gets an empty list, so its amount sums to 0 and its
            // account comes out null.
            var lines = entryLines.GetValueOrDefault(e.Id) ?? [];
            // The title prefers the reference number over the entry number. The amount is the sum
            // of debits, and the last slot holds the account of the line with the largest debit.
            // For example, with one line debited 700 and another credited 700, the amount is 700
            // and the account is the debited one.
            return new SearchHitDto(
                SearchHitKind.JournalEntry, e.Id, e.ReferenceNumber ?? e.EntryNumber,
                Join(e.Description, entryLineText.GetValueOrDefault(e.Id)),
                e.EntryDate,
                lines.Sum(l => l.DebitAmount),
                null,
                lines.OrderByDescending(l => l.DebitAmount)
                    .Select(l => (Guid?)l.AccountId).FirstOrDefault());
        }));
        // Cheque rows from the database are filtered again in memory. They are kept only if
        // Contains finds the trimmed text in a field or SameAmount accepts the amount, so rows the
        // LIKE or the amount window let in can drop out here.
        hits.AddRange(cheques
            .Where(c => Contains(c.ChequeNumber, text) || Contains(c.PartyName, text)
                || Contains(c.BankName, text) || Contains(c.Notes, text)
                || (amount is decimal a && SameAmount(c.Amount, a)))
            .Select(c => new SearchHitDto(
                SearchHitKind.Cheque, c.Id, c.ChequeNumber,
                Join(c.PartyName,
                    c.Direction == ChequeDirection.Received ? "received" : "issued",
                    c.Status.ToString().ToLowerInvariant(),
                    c.BankName),
                c.ChequeDate, c.Amount, null, null)));
        // Customers and suppliers carry no date. Their detail is code and phone, and their amount
        // is the outstanding balance.
        hits.AddRange(customers.Select(c => new SearchHitDto(
            SearchHitKind.Customer, c.Id, c.Name,
            Join(c.Code, c.Phone), null, c.OutstandingBalance, null, null)));
        hits.AddRange(suppliers.Select(s => new SearchHitDto(
            SearchHitKind.Supplier, s.Id, s.Name,
            Join(s.Code, s.Phone), null, s.OutstandingBalance, null, null)));
        // Products show their code as the detail and their sale price as the amount.
        hits.AddRange(products.Select(p => new SearchHitDto(
            SearchHitKind.Product, p.Id, p.Name, p.Code, null, p.SalePrice, null, null)));
        // An account hit puts its own id in the last slot, the slot a journal hit fills with its
        // main account.
        hits.AddRange(accounts.Select(a => new SearchHitDto(
            SearchHitKind.Account, a.Id, $"{a.Code} {a.Name}",
            a.IsGroup ? "group" : "account", null, null, null, a.Id)));

        // The result is always Success; it is an empty list when nothing matched.
        return Result<IReadOnlyList<SearchHitDto>>.Success(hits);
    }

