/*
 * Answers a request to download one of the business's lists as a page of rows, chosen by a table
 * key. Handle first checks the caller's permission and that a company is in scope. It then finds
 * the table in DataExport.Tables, turns the optional month into a half-open date window and runs
 * the query that matches the key. Plain lists and document headers are read whole and handed to
 * DataExport.PageAsync. Line tables go through LinesAsync, which tags each line with its
 * document's number and date, and stock goes through StockAsync, which swaps identifiers for
 * readable names.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// Everything the business has recorded, lifted out of the system one list at a time.
/// </summary>
public sealed class GetDataExportQueryHandler : IRequestHandler<GetDataExportQuery, Result<DataExportPageDto>>
{
    /// <summary>
    /// The one context behind every query here; it is also passed to DataExport.PageAsync with each
    /// set of rows.
    /// </summary>
    private readonly IApplicationDbContext db;
    /// <summary>
    /// Read only by the permission check at the top of Handle.
    /// </summary>
    private readonly ICurrentUserService currentUser;

    public GetDataExportQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        this.db = db;
        this.currentUser = currentUser;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first that fails ends the request: permission, company
    /// in scope, known table key, then a month present when the table is by month. No list is read
    /// until all of them pass.
    /// </summary>
    public async Task<Result<DataExportPageDto>> Handle(GetDataExportQuery request, CancellationToken ct)
    {
        // A non-null value is the refusal message and is returned as the failure; null means the
        // user may go on.
        var permitted = PermissionGuard.Deny(currentUser, "CanManageCompany", "download all the business's data");
        if (permitted is not null)
        {
            return Result.Failure<DataExportPageDto>(permitted);
        }

        // Only whether a company is in scope matters here; the identifier itself is discarded.
        if (!TenantScope.TryGetCompanyId(out _))
        {
            return TenantScope.MissingCompany<DataExportPageDto>();
        }

        // An unknown key is turned away before any query runs.
        var table = DataExport.Tables.FirstOrDefault(t => t.Key == request.Table);
        if (table is null)
        {
            return Result.Failure<DataExportPageDto>("There is no such list to download.");
        }

        // A table marked by month is never read across all time; a request for one without a month
        // is refused.
        if (table.ByMonth && request.Month is null)
        {
            return Result.Failure<DataExportPageDto>("Say which month.");
        }

        // With a month, the window runs from that month's first day up to, but not including, the
        // first day of the next. For month 12 of year Y, from is 1 December Y and to is 1 January
        // Y+1, since AddMonths rolls the year over. Without a month, the window spans
        // DateTime.MinValue to DateTime.MaxValue.
        var from = request.Month is { } month
            ? new DateTime(month.Year, month.Month, 1)
            : DateTime.MinValue;
        var to = from == DateTime.MinValue ? DateTime.MaxValue : from.AddMonths(1);

        // Master lists (items, services, warehouses, accounts, customers, suppliers) ignore the
        // window and are ordered by code or name. Documents are filtered to the window and ordered
        // by date and then number, so repeated downloads come out in the same order. The journal
        // also loads each entry's lines with Include. Line tables go through LinesAsync and stock
        // through StockAsync. Every query drops rows marked deleted and reads without change
        // tracking.
        var page = table.Key switch
        {
            "items" => await DataExport.PageAsync(
                db,
                await db.Products.AsNoTracking().Where(p => !p.IsDeleted).OrderBy(p => p.Code).ToListAsync(ct),
                ct),
            "services" => await DataExport.PageAsync(
                db,
                await db.Services.AsNoTracking().Where(s => !s.IsDeleted).OrderBy(s => s.Name).ToListAsync(ct),
                ct),
            "warehouses" => await DataExport.PageAsync(
                db,
                await db.Warehouses.AsNoTracking().Where(w => !w.IsDeleted).OrderBy(w => w.Name).ToListAsync(ct),
                ct),
            "stock" => await this.StockAsync(ct),
            "accounts" => await DataExport.PageAsync(
                db,
                await db.ChartOfAccounts.AsNoTracking().Where(a => !a.IsDeleted).OrderBy(a => a.Code).ToListAsync(ct),
                ct),

            "customers" => await DataExport.PageAsync(
                db,
                await db.Customers.AsNoTracking().Where(c => !c.IsDeleted).OrderBy(c => c.Code).ToListAsync(ct),
                ct),
            "suppliers" => await DataExport.PageAsync(
                db,
                await db.Suppliers.AsNoTracking().Where(s => !s.IsDeleted).OrderBy(s => s.Code).ToListAsync(ct),
                ct),

            "sales-invoices" => await DataExport.PageAsync(
                db,
                await db.SalesInvoices.AsNoTracking()
                    .Where(i => !i.IsDeleted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber).ToListAsync(ct),
                ct),
            "purchase-invoices" => await DataExport.PageAsync(
                db,
                await db.PurchaseInvoices.AsNoTracking()
                    .Where(i => !i.IsDeleted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .OrderBy(i => i.InvoiceDate).ThenBy(i => i.DocumentNumber).ToListAsync(ct),
                ct),

            "credit-notes" => await DataExport.PageAsync(
                db,
                await db.CustomerCreditNotes.AsNoTracking()
                    .Where(n => !n.IsDeleted && n.CreditDate >= from && n.CreditDate < to)
                    .OrderBy(n => n.CreditDate).ThenBy(n => n.DocumentNumber).ToListAsync(ct),
                ct),
            "debit-notes" => await DataExport.PageAsync(
                db,
                await db.SupplierDebitNotes.AsNoTracking()
                    .Where(n => !n.IsDeleted && n.DebitDate >= from && n.DebitDate < to)
                    .OrderBy(n => n.DebitDate).ThenBy(n => n.DocumentNumber).ToListAsync(ct),
                ct),
            "customer-returns" => await DataExport.PageAsync(
                db,
                await db.CustomerReturns.AsNoTracking()
                    .Where(r => !r.IsDeleted && r.ReturnDate >= from && r.ReturnDate < to)
                    .OrderBy(r => r.ReturnDate).ThenBy(r => r.DocumentNumber).ToListAsync(ct),
                ct),
            "supplier-returns" => await DataExport.PageAsync(
                db,
                await db.SupplierReturns.AsNoTracking()
                    .Where(r => !r.IsDeleted && r.ReturnDate >= from && r.ReturnDate < to)
                    .OrderBy(r => r.ReturnDate).ThenBy(r => r.DocumentNumber).ToListAsync(ct),
                ct),

            "sales-invoice-lines" => await this.LinesAsync(
                db.SalesInvoices.Where(i => !i.IsDeleted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .Select(i => new Parent(i.Id, i.InvoiceNumber, i.InvoiceDate)),
                ids => db.SalesInvoiceLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.SalesInvoiceId)),
                l => l.SalesInvoiceId, nameof(SalesInvoiceLine.SalesInvoiceId), "Invoice", ct),

            "credit-note-lines" => await this.LinesAsync(
                db.CustomerCreditNotes.Where(n => !n.IsDeleted && n.CreditDate >= from && n.CreditDate < to)
                    .Select(n => new Parent(n.Id, n.DocumentNumber, n.CreditDate)),
                ids => db.CustomerCreditNoteLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.CustomerCreditNoteId)),
                l => l.CustomerCreditNoteId, nameof(CustomerCreditNoteLine.CustomerCreditNoteId), "Credit note", ct),

            "customer-return-lines" => await this.LinesAsync(
                db.CustomerReturns.Where(r => !r.IsDeleted && r.ReturnDate >= from && r.ReturnDate < to)
                    .Select(r => new Parent(r.Id, r.DocumentNumber, r.ReturnDate)),
                ids => db.CustomerReturnLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.CustomerReturnId)),
                l => l.CustomerReturnId, nameof(CustomerReturnLine.CustomerReturnId), "Return", ct),

            "purchase-invoice-lines" => await this.LinesAsync(
                db.PurchaseInvoices.Where(i => !i.IsDeleted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .Select(i => new Parent(i.Id, i.DocumentNumber, i.InvoiceDate)),
                ids => db.PurchaseInvoiceLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.PurchaseInvoiceId)),
                l => l.PurchaseInvoiceId, nameof(PurchaseInvoiceLine.PurchaseInvoiceId), "Bill", ct),

            "debit-note-lines" => await this.LinesAsync(
                db.SupplierDebitNotes.Where(n => !n.IsDeleted && n.DebitDate >= from && n.DebitDate < to)
                    .Select(n => new Parent(n.Id, n.DocumentNumber, n.DebitDate)),
                ids => db.SupplierDebitNoteLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.SupplierDebitNoteId)),
                l => l.SupplierDebitNoteId, nameof(SupplierDebitNoteLine.SupplierDebitNoteId), "Debit note", ct),

            "supplier-return-lines" => await this.LinesAsync(
                db.SupplierReturns.Where(r => !r.IsDeleted && r.ReturnDate >= from && r.ReturnDate < to)
                    .Select(r => new Parent(r.Id, r.DocumentNumber, r.ReturnDate)),
                ids => db.SupplierReturnLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.SupplierReturnId)),
                l => l.SupplierReturnId, nameof(SupplierReturnLine.SupplierReturnId), "Return", ct),

            "receipts" => await DataExport.PageAsync(
                db,
                await db.CustomerReceipts.AsNoTracking()
                    .Where(r => !r.IsDeleted && r.ReceiptDate >= from && r.ReceiptDate < to)
                    .OrderBy(r => r.ReceiptDate).ThenBy(r => r.DocumentNumber).ToListAsync(ct),
                ct),
            "payments" => await DataExport.PageAsync(
                db,
                await db.SupplierPayments.AsNoTracking()
                    .Where(p => !p.IsDeleted && p.PaymentDate >= from && p.PaymentDate < to)
                    .OrderBy(p => p.PaymentDate).ThenBy(p => p.DocumentNumber).ToListAsync(ct),
                ct),
            "vouchers" => await DataExport.PageAsync(
                db,
                await db.Vouchers.AsNoTracking()
                    .Where(v => !v.IsDeleted && v.VoucherDate >= from && v.VoucherDate < to)
                    .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber).ToListAsync(ct),
                ct),

            "voucher-lines" => await this.LinesAsync(
                db.Vouchers.Where(v => !v.IsDeleted && v.VoucherDate >= from && v.VoucherDate < to)
                    .Select(v => new Parent(v.Id, v.VoucherNumber, v.VoucherDate)),
                ids => db.VoucherLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.VoucherId)),
                l => l.VoucherId, nameof(VoucherLine.VoucherId), "Voucher", ct),

            "journal" => await DataExport.PageAsync(
                db,
                await db.JournalEntries.AsNoTracking().Include(e => e.Lines)
                    .Where(e => !e.IsDeleted && e.EntryDate >= from && e.EntryDate < to)
                    .OrderBy(e => e.EntryDate).ThenBy(e => e.EntryNumber).ToListAsync(ct),
                ct),
            "journal-lines" => await this.LinesAsync(
                db.JournalEntries.Where(e => !e.IsDeleted && e.EntryDate >= from && e.EntryDate < to)
                    .Select(e => new Parent(e.Id, e.EntryNumber, e.EntryDate)),
                ids => db.JournalEntryLines.AsNoTracking().Where(l => !l.IsDeleted && ids.Contains(l.JournalEntryId)),
                l => l.JournalEntryId, nameof(JournalEntryLine.JournalEntryId), "Entry", ct),

            _ => new DataExportPageDto(System.Array.Empty<string>(), System.Array.Empty<IReadOnlyList<string>>(), null)
        };

        // A key listed in DataExport.Tables but with no case in the switch reaches here as an
        // empty page with no headers and no rows, still reported as success.
        return Result.Success(page);
    }

    /// <summary>A document's identifier, number and date, as read for tagging its lines.</summary>
    private sealed record Parent(Guid Id, string Number, DateTime Date);

    /// <summary>
    /// The lines under one kind of document, each tagged with that document's number and date so a
    /// row can still be told from another. Only the chosen window's documents are asked about, so a
    /// business with years behind it does not lift them all.
    /// </summary>
    /// <remarks>
    /// The tag comes from the parent list already read, looked up by the line's own document identifier.
    /// </remarks>
    private async Task<DataExportPageDto> LinesAsync<T>(
        IQueryable<Parent> parents,
        Func<List<Guid>, IQueryable<T>> lines,
        Func<T, Guid> parentOf,
        string parentLink,
        string what,
        CancellationToken ct)
    {
        // The line's own document identifier column is left out, since the number and date columns
        // added below take its place.
        var skip = new HashSet<string> { parentLink };

        // Parents are read first, under the same deleted and date filters as their own document
        // table, and keyed by identifier for the tag lookups.
        var docs = (await parents.AsNoTracking().ToListAsync(ct)).ToDictionary(p => p.Id);
        // No documents in the window means no lines to ask for, so the line query is skipped. The
        // page is still built with the same two extra columns, and their null-returning selectors
        // are never called because there are no rows.
        if (docs.Count == 0)
        {
            return await DataExport.PageAsync(
                this.db, Array.Empty<T>(), ct, skip,
                (what + " number", _ => (object?)null),
                (what + " date", _ => (object?)null));
        }

        // The line query is given every parent identifier, so each line returned belongs to a
        // document in docs and the indexer lookups here and below cannot miss. Lines are ordered
        // in memory by the parent's date, then by its number compared ordinally. On the same date,
        // a line under "INV-10" sorts before one under "INV-9", because the character '1' comes
        // before '9'.
        var rows = (await lines(docs.Keys.ToList()).ToListAsync(ct))
            .OrderBy(l => docs[parentOf(l)].Date)
            .ThenBy(l => docs[parentOf(l)].Number, StringComparer.Ordinal)
            .ToList();

        // Each row gets two extra columns named from what, such as "Invoice number" and "Invoice
        // date", filled from the parent record found through the line's document identifier.
        return await DataExport.PageAsync(
            this.db, rows, ct, skip,
            (what + " number", l => docs[parentOf(l)].Number),
            (what + " date", l => docs[parentOf(l)].Date));
    }

    /// <summary>
    /// Each item's quantity in each warehouse it sits in, shown by item code, item name and warehouse name.
    /// </summary>
    private async Task<DataExportPageDto> StockAsync(CancellationToken ct)
    {
        // Deleted items are left out here, and their stock rows are dropped below, so every
        // remaining row has an entry in this dictionary.
        var items = await this.db.Products.AsNoTracking().Where(p => !p.IsDeleted)
            .Select(p => new { p.Id, p.Code, p.Name }).ToDictionaryAsync(p => p.Id, ct);

        // Warehouses are read without a deleted filter, so stock held in a deleted warehouse still
        // shows that warehouse's name.
        var warehouses = await this.db.Warehouses.AsNoTracking()
            .Select(w => new { w.Id, w.Name }).ToDictionaryAsync(w => w.Id, w => w.Name, ct);

        // All live stock rows are read in one query and joined to items and warehouses in memory.
        var stock = await this.db.ProductStocks.AsNoTracking().Where(s => !s.IsDeleted).ToListAsync(ct);

        // Rows are ordered by item code, then by warehouse name. GetValueOrDefault gives null for
        // a warehouse identifier that is not in the dictionary, and a null name sorts before any
        // other under the default string comparer.
        var rows = stock.Where(s => items.ContainsKey(s.ProductId))
            .OrderBy(s => items[s.ProductId].Code)
            .ThenBy(s => warehouses.GetValueOrDefault(s.WarehouseId))
            .ToList();

        // The two raw identifier columns are hidden and replaced by item code, item name and
        // warehouse name; a warehouse missing from the dictionary shows as null.
        return await DataExport.PageAsync(
            this.db, rows, ct,
            new HashSet<string> { nameof(ProductStock.ProductId), nameof(ProductStock.WarehouseId) },
            ("Item code", s => items[s.ProductId].Code),
            ("Item", s => items[s.ProductId].Name),
            ("Warehouse", s => warehouses.GetValueOrDefault(s.WarehouseId)));
    }
}
