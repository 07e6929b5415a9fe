/*
 * Builds two deferred, read-only queries for a company's purchase-document list: one over goods
 * received notes and one over purchase invoices. Each is projected into the shared Row shape. A
 * single ListFilter drives both queries in the same way. The filter's status value decides which
 * of the two queries is built at all. It also picks the status condition applied inside each
 * query. Nothing runs against the database here; callers enumerate or combine the returned
 * queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Lornelor.Domain.Enums;

using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Row shape of the purchase-document list.</summary>
internal static class PurchaseDocumentRows
{
    /// <summary>
    /// Flat projection shared by both document kinds so both queries have the same element type;
    /// Type is the literal "GRN" or "Purchase Invoice".
    /// </summary>
    internal sealed class Row
    {
        public Guid Id { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public decimal TotalAmount { get; init; }
        public DateTime Date { get; init; }
        public DocumentStatus Status { get; init; }
    }

    /// <summary>
    /// Builds the GRN rows and the purchase-invoice rows of the <c>purchase-documents</c> list.
    /// A query is null when the status filter excludes its document type; the invoice query is
    /// also null when <paramref name="grnsOnly"/> is set.
    /// </summary>
    internal static (IQueryable<Row> Doc, IQueryable<Row> Grn) Narrow(IApplicationDbContext context, Guid companyId, string searchText, Common.ListFilter? filters, bool grnsOnly = false)
    {
        // A missing filter becomes one with every field null, so no optional narrowing applies and
        // both document kinds are included.
        var f = filters ?? new Common.ListFilter(null, null, null, null, null, null, null);
        var st = f.Status;
        var search = Common.ListFilter.Term(searchText);

        // Notes are skipped only for the invoice-only statuses. For example, "unpaid" gives false
        // here and true below, so the result is (null, invoice query).
        var narrowGrns = (st is not "purchase-invoices" and not "unpaid" and not "paid");
        // Invoices are skipped when grnsOnly is set or the status names a note-only view; a null
        // status keeps both.
        var narrowPurchaseInvoices = !grnsOnly && st is not "grns" and not "grns-not-billed";

        // Used as an inner join below, so documents whose supplier is deleted or absent drop out
        // of both lists.
        var suppliersData = context.Suppliers.AsNoTracking().Where(s => !s.IsDeleted);

        // Despite its name, this local holds the GRN rows and is returned as the Doc element.
        IQueryable<Row>? doc = null;
        if (narrowGrns)
        {
            var grns = context.GoodsReceivedNotes.AsNoTracking()
                .Where(g => g.CompanyId == companyId && !g.IsDeleted);

            if (f.FromDate is { } from)
                grns = grns.Where(g => g.ReceivedDate >= from);
            if (f.ToEnd is { } to)
                grns = grns.Where(g => g.ReceivedDate <= to);
            if (f.MinAmount is { } min)
                grns = grns.Where(g => g.TotalAmount >= min);
            if (f.MaxAmount is { } max)
                grns = grns.Where(g => g.TotalAmount <= max);
            // Keeps a note if any non-deleted line's product name or code, lowercased, contains
            // the term.
            if (f.ProductTerm is { } item)
                grns = grns.Where(g => g.Lines.Any(l => !l.IsDeleted && (l.ProductName.ToLower().Contains(item) || l.ProductCode.ToLower().Contains(item))));

            // Unknown or null statuses fall to the default arm and leave status unfiltered.
            grns = st switch
            {
                "cancelled" => grns.Where(g => g.Status == DocumentStatus.Cancelled),
                "active" or "grns" => grns.Where(g => g.Status != DocumentStatus.Cancelled),
                "grns-not-billed" => grns.Where(g => g.Status == DocumentStatus.Posted
                    && !context.PurchaseInvoices.Any(i => i.GoodsReceivedNoteId == (Guid?)g.Id && !i.IsDeleted && i.Status != DocumentStatus.Cancelled)),
                _ => grns,
            };

            var grnSelect = grns.Join(
                suppliersData,
                g => g.SupplierId,
                s => s.Id,
                (g, s) => new
                {
                    g.Id,
                    g.DocumentNumber,
                    SupplierName = s.Name,
                    g.TotalAmount,
                    Date = g.ReceivedDate,
                    g.Status
                });

            // Party and search terms run after the join because they match the supplier name,
            // which only exists in the projection.
            if (f.PartyTerm is { } party)
                grnSelect = grnSelect.Where(x => x.SupplierName.ToLower().Contains(party));
            if (search != null)
                grnSelect = grnSelect.Where(x => x.DocumentNumber.ToLower().Contains(search) || x.SupplierName.ToLower().Contains(search));

            doc = grnSelect.Select(x => new Row
            {
                Id = x.Id,
                DocumentNumber = x.DocumentNumber,
                Type = "GRN",
                SupplierName = x.SupplierName,
                TotalAmount = x.TotalAmount,
                Date = x.Date,
                Status = x.Status
            });
        }

        // Despite its name, this local holds the purchase-invoice rows and is returned as the Grn
        // element.
        IQueryable<Row>? grn = null;
        if (narrowPurchaseInvoices)
        {
            var invoices = context.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && !i.IsDeleted);

            if (f.FromDate is { } from)
                invoices = invoices.Where(i => i.InvoiceDate >= from);
            if (f.ToEnd is { } to)
                invoices = invoices.Where(i => i.InvoiceDate <= to);
            if (f.MinAmount is { } min)
                invoices = invoices.Where(i => i.TotalAmount >= min);
            if (f.MaxAmount is { } max)
                invoices = invoices.Where(i => i.TotalAmount <= max);
            if (f.ProductTerm is { } item)
                invoices = invoices.Where(i => i.Lines.Any(l => !l.IsDeleted && (l.ProductName.ToLower().Contains(item) || l.ProductCode.ToLower().Contains(item))));

            invoices = st switch
            {
                "cancelled" => invoices.Where(i => i.Status == DocumentStatus.Cancelled),
                "active" or "purchase-invoices" => invoices.Where(i => i.Status != DocumentStatus.Cancelled),
                "unpaid" => invoices.Where(i => i.Status == DocumentStatus.Posted && (i.PaymentStatus == PaymentStatus.Unpaid || i.PaymentStatus == PaymentStatus.PartiallyPaid)),
                "paid" => invoices.Where(i => i.Status == DocumentStatus.Posted && (i.PaymentStatus == PaymentStatus.FullyPaid || i.PaymentStatus == PaymentStatus.Overpaid)),
                _ => invoices,
            };

            var invSelect = invoices.Join(
                suppliersData,
                i => i.SupplierId,
                s => s.Id,
                (i, s) => new
                {
                    i.Id,
                    i.DocumentNumber,
                    SupplierName = s.Name,
                    i.TotalAmount,
                    Date = i.InvoiceDate,
                    i.Status,
                    i.SupplierBillNumber,
                    i.SupplierFbrInvoiceNumber
                });

            if (f.PartyTerm is { } party)
                invSelect = invSelect.Where(x => x.SupplierName.ToLower().Contains(party));
            // Null checks keep invoices without a bill or tax-invoice number from failing the
            // lowercase comparison.
            if (search != null)
                invSelect = invSelect.Where(x => x.DocumentNumber.ToLower().Contains(search) || x.SupplierName.ToLower().Contains(search)
                    || (x.SupplierBillNumber != null && x.SupplierBillNumber.ToLower().Contains(search))
                    || (x.SupplierFbrInvoiceNumber != null && x.SupplierFbrInvoiceNumber.ToLower().Contains(search)));

            grn = invSelect.Select(x => new Row
            {
                Id = x.Id,
                DocumentNumber = x.DocumentNumber,
                Type = "Purchase Invoice",
                SupplierName = x.SupplierName,
                TotalAmount = x.TotalAmount,
                Date = x.Date,
                Status = x.Status
            });
        }

        // Either element can still be null according to the two flags; the ! operators only
        // silence nullable warnings, so callers must check each one.
        return (doc!, grn!);
    }
}
