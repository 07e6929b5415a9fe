using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Invoices or bills, each with the receipts and cheques that have been put against it — the
/// document-level roll‑up behind both the customer and supplier "with payments" reports.</summary>
public sealed class GetDocumentsWithPaymentsQueryHandler
    : IRequestHandler<GetDocumentsWithPaymentsQuery, Result<IReadOnlyList<DocumentWithPaymentsDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetDocumentsWithPaymentsQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>The minimal shape a doc‑level query is built from — the id the payments attach to,
    /// the doc's own header, its total and what has been paid on it.</summary>
    private sealed record Doc(Guid Id, string Number, DateTime Date, Guid? PartyId, string Party, decimal Total, decimal Paid);

    public async Task<Result<IReadOnlyList<DocumentWithPaymentsDto>>> Handle(GetDocumentsWithPaymentsQuery request, CancellationToken ct)
    {
        // Without a company, nothing is queried.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<DocumentWithPaymentsDto>>();

        // Gated on the header report it is the “with payments” variant of.
        var refused = request.Sale
            ? ReportGate.Refuses("InvoicesWithPayments", "Invoices with Payments")
            : ReportGate.Refuses("BillsWithPayments", "Bills with Payments");
        if (refused != null) return Result.Failure<IReadOnlyList<DocumentWithPaymentsDto>>(refused);

        // A null start means no lower bound. Taking .Date compares from midnight.
        var f = (await ReportGate.FromAsync(_db, companyId, request.FromDate, ct))?.Date;
        // This is compared with <=, so a document timed after midnight on the To date falls
        // outside the range.
        var t = request.ToDate?.Date;

        var payments = new List<(Guid Doc, DocumentPaymentDto Line)>();

        IReadOnlyList<Doc> docs;
        if (request.Sale)
        {
            // Scoped to live, confirmed invoices that have had something paid on them — a draft,
            // cancelled or unpaid invoice has nothing to report here.
            var q = _db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && !i.IsDeleted
                    && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
                    && i.PaidAmount != 0);
            if (f != null) q = q.Where(i => i.InvoiceDate >= f.Value);
            if (t != null) q = q.Where(i => i.InvoiceDate <= t.Value);
            var rows = await q.Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate,
                                                 i.CustomerId, i.CustomerName, i.TotalAmount, i.PaidAmount })
                              .ToListAsync(ct);
            docs = rows.Select(i => new Doc(i.Id, i.InvoiceNumber, i.InvoiceDate,
                                            i.CustomerId,
                                            string.IsNullOrWhiteSpace(i.CustomerName) ? "Walk-in / Cash" : i.CustomerName,
                                            i.TotalAmount, i.PaidAmount)).ToList();

            // Their receipts, by invoice — in a few packs rather than one query apiece.
            foreach (var pack in docs.Select(d => d.Id).Chunk(2000))
            {
                var ids = pack.ToList();
                var found = await _db.CustomerReceipts.AsNoTracking()
                    .Where(r => r.CompanyId == companyId && !r.IsDeleted
                        && r.SalesInvoiceId != null && ids.Contains(r.SalesInvoiceId!.Value))
                    .Select(r => new { Doc = r.SalesInvoiceId!.Value, r.ReceiptDate, r.DocumentNumber, r.Reference, r.Amount })
                    .ToListAsync(ct);
                payments.AddRange(found.Select(r => (r.Doc,
                    new DocumentPaymentDto(r.ReceiptDate, r.DocumentNumber, r.Reference, r.Amount))));
            }
        }
        else
        {
            var names = await _db.Suppliers.AsNoTracking()
                .Where(s => s.CompanyId == companyId)
                .Select(s => new { s.Id, s.Name })
                .ToListAsync(ct);
            // Deleted suppliers are not filtered out, so their bills still show a name. Ids not
            // found fall back to "Supplier".
            var byId = names.ToDictionary(s => s.Id, s => s.Name);

            var q = PurchaseReportHelpers.ConfirmedBills(_db, companyId, f, t)
                .Where(b => b.PaidAmount != 0);
            var rows = await q.Select(b => new { b.Id, b.DocumentNumber, b.InvoiceDate, b.SupplierId,
                                                 b.TotalAmount, b.PaidAmount })
                              .ToListAsync(ct);
            docs = rows.Select(b => new Doc(b.Id, b.DocumentNumber, b.InvoiceDate, b.SupplierId,
                                            byId.GetValueOrDefault(b.SupplierId, "Supplier"),
                                            b.TotalAmount, b.PaidAmount)).ToList();

            // Packs of 2000 ids keep each Contains list bounded. An empty doc list runs no payment
            // query at all.
            foreach (var pack in docs.Select(d => d.Id).Chunk(2000))
            {
                var ids = pack.ToList();
                var found = await _db.SupplierPayments.AsNoTracking()
                    .Where(p => p.CompanyId == companyId && !p.IsDeleted
                        && p.PurchaseInvoiceId != null && ids.Contains(p.PurchaseInvoiceId!.Value))
                    .Select(p => new { Doc = p.PurchaseInvoiceId!.Value, p.PaymentDate, p.DocumentNumber, p.Reference, p.Amount })
                    .ToListAsync(ct);
                payments.AddRange(found.Select(p => (p.Doc,
                    new DocumentPaymentDto(p.PaymentDate, p.DocumentNumber, p.Reference, p.Amount))));
            }
        }

        // A lookup yields an empty sequence for a missing key. An invoice with Paid set but no
        // receipts therefore gets a single settled line for the whole Paid amount.
        var byDoc = payments.ToLookup(p => p.Doc, p => p.Line);
        // Number orders as a string, so "INV-10" sorts before "INV-9" on the same date.
        var rowsOut = docs.OrderBy(d => d.Date).ThenBy(d => d.Number).Select(d =>
        {
            // What the document records as paid less the payments listed against it — the gap is
            // shown as a "Settled by a return or note" line.
            var ofThese = byDoc[d.Id].OrderBy(p => p.Date).ToList();
            // Paid less the listed amounts. For example, paid 500 with receipts of 300 and 150
            // gives a settled line of 50. A negative gap, where receipts exceed Paid, also
            // produces a line, with a negative amount.
            var settled = d.Paid - ofThese.Sum(p => p.Amount);
            // The settled line has no date or number and is appended after the date-ordered
            // payments, so it always lists last.
            if (settled != 0) ofThese.Add(new DocumentPaymentDto(null, null, "Settled by a return or note", settled));
            return new DocumentWithPaymentsDto(d.Id, d.Number, d.Date, d.PartyId, d.Party, d.Total, d.Paid, ofThese);
        }).ToList();

        return Result.Success<IReadOnlyList<DocumentWithPaymentsDto>>(rowsOut);
    }
}
