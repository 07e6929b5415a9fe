/*
 * Loads one saved credit, debit or dispatch note for the current company and flattens it into a
 * SavedNoteDto. Handle needs a company id from TenantScope before anything else, then picks a
 * branch by Kind. The credit and debit branches first look in the note table and, if nothing
 * matches, look up the same id in the matching return table. Every branch projects its lines to
 * Row and passes them to LinesAsync, which orders them and adds product details, then resolves the
 * party and source invoice through small helpers that read past query filters.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>Loads one saved note — credit, debit or dispatch — for editing.</summary>
public sealed record GetSavedNoteQuery(SavedNoteKind Kind, Guid Id) : IRequest<Result<SavedNoteDto>>;

public sealed class GetSavedNoteQueryHandler(IApplicationDbContext db) : IRequestHandler<GetSavedNoteQuery, Result<SavedNoteDto>>
{
    /// <summary>
    /// One message serves every branch: it is returned when neither the note table nor the fallback
    /// return table has the id for this company.
    /// </summary>
    private const string NotFound = "That note was not found. It may have been deleted.";

    public async Task<Result<SavedNoteDto>> Handle(GetSavedNoteQuery q, CancellationToken ct)
    {
        // With no company id, nothing is queried and the missing-company failure is returned
        // instead.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<SavedNoteDto>();

        // Only Credit and Debit are matched explicitly, so any other value, including an undefined
        // enum value, is loaded as a dispatch note.
        return q.Kind switch
        {
            SavedNoteKind.Credit => await CreditAsync(companyId, q.Id, ct),
            SavedNoteKind.Debit => await DebitAsync(companyId, q.Id, ct),
            _ => await DispatchAsync(companyId, q.Id, ct),
        };
    }

    private async Task<Result<SavedNoteDto>> CreditAsync(Guid companyId, Guid id, CancellationToken ct)
    {
        // The CompanyId test means an id belonging to another company finds nothing and falls
        // through to the return lookup, then to NotFound.
        var note = await db.CustomerCreditNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id && n.CompanyId == companyId, ct);
        if (note is not null)
        {
            // The line query is only composed here and runs inside LinesAsync. It filters by note
            // id alone because the note was already checked against the company.
            var lines = await LinesAsync(db.CustomerCreditNoteLines.AsNoTracking()
                    .Where(l => l.CustomerCreditNoteId == id)
                    .Select(l => new Row(l.LineNumber, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)), ct);
            var party = await CustomerAsync(note.CustomerId, ct);
            var source = await SaleAsync(note.SalesInvoiceId, ct);
            // Notes never count as cancelled here. The final flag is true only when the note's
            // FbrInvoiceNumber is null, empty or whitespace.
            return Result.Success(new SavedNoteDto(SavedNoteKind.Credit, note.DocumentNumber, note.CreditDate,
                party.Name, party.Code, party.Phone, party.Email, lines,
                note.SubTotal, note.TaxAmount, note.Amount, note.Reason, note.Memo,
                source?.Number, source?.Date, source?.Fbr, null, false,
                note.CustomerId, note.SalesInvoiceId, string.IsNullOrWhiteSpace(note.FbrInvoiceNumber)));
        }

        // If no credit note matches, the same id is tried as a customer return, which is also
        // reported as a Credit kind.
        var ret = await db.CustomerReturns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == companyId, ct);
        if (ret is null) return Result.Failure<SavedNoteDto>(NotFound);
        var returnLines = await LinesAsync(db.CustomerReturnLines.AsNoTracking()
                .Where(l => l.CustomerReturnId == id)
                .Select(l => new Row(l.LineNumber, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)), ct);
        var retParty = await CustomerAsync(ret.CustomerId, ct);
        var retSource = await SaleAsync(ret.SalesInvoiceId, ct);
        // A return stores no subtotal, so it is derived: a TotalAmount of 1180 with a TaxAmount of
        // 180 gives 1000. Memo is null, the cancelled flag follows Status, and the final flag is
        // always false.
        return Result.Success(new SavedNoteDto(SavedNoteKind.Credit, ret.DocumentNumber, ret.ReturnDate,
            retParty.Name, retParty.Code, retParty.Phone, retParty.Email, returnLines,
            ret.TotalAmount - ret.TaxAmount, ret.TaxAmount, ret.TotalAmount, ret.Reason, null,
            retSource?.Number, retSource?.Date, retSource?.Fbr, null, ret.Status == Domain.Enums.DocumentStatus.Cancelled,
            ret.CustomerId, ret.SalesInvoiceId, false));
    }

    private async Task<Result<SavedNoteDto>> DebitAsync(Guid companyId, Guid id, CancellationToken ct)
    {
        var note = await db.SupplierDebitNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id && n.CompanyId == companyId, ct);
        if (note is not null)
        {
            var lines = await LinesAsync(db.SupplierDebitNoteLines.AsNoTracking()
                    .Where(l => l.SupplierDebitNoteId == id)
                    .Select(l => new Row(l.LineNumber, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)), ct);
            var party = await SupplierAsync(note.SupplierId, ct);
            var source = await PurchaseAsync(note.PurchaseInvoiceId, ct);
            // Unlike credit notes, debit notes always pass true as the final flag, whatever their
            // FBR fields hold.
            return Result.Success(new SavedNoteDto(SavedNoteKind.Debit, note.DocumentNumber, note.DebitDate,
                party.Name, party.Code, party.Phone, party.Email, lines,
                note.SubTotal, note.TaxAmount, note.Amount, note.Reason, note.Memo,
                source?.Number, source?.Date, source?.Fbr, null, false,
                note.SupplierId, note.PurchaseInvoiceId, true));
        }

        // If no debit note matches, the id is tried as a supplier return, which is reported as a
        // Debit kind.
        var ret = await db.SupplierReturns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == companyId, ct);
        if (ret is null) return Result.Failure<SavedNoteDto>(NotFound);
        var returnLines = await LinesAsync(db.SupplierReturnLines.AsNoTracking()
                .Where(l => l.SupplierReturnId == id)
                .Select(l => new Row(l.LineNumber, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)), ct);
        var retParty = await SupplierAsync(ret.SupplierId, ct);
        var retSource = await PurchaseAsync(ret.PurchaseInvoiceId, ct);
        // Subtotal is derived as total minus tax, as for customer returns, and the final flag is
        // always false.
        return Result.Success(new SavedNoteDto(SavedNoteKind.Debit, ret.DocumentNumber, ret.ReturnDate,
            retParty.Name, retParty.Code, retParty.Phone, retParty.Email, returnLines,
            ret.TotalAmount - ret.TaxAmount, ret.TaxAmount, ret.TotalAmount, ret.Reason, null,
            retSource?.Number, retSource?.Date, retSource?.Fbr, null, ret.Status == Domain.Enums.DocumentStatus.Cancelled,
            ret.SupplierId, ret.PurchaseInvoiceId, false));
    }

    private async Task<Result<SavedNoteDto>> DispatchAsync(Guid companyId, Guid id, CancellationToken ct)
    {
        var note = await db.GoodsDispatchNotes.AsNoTracking()
            .FirstOrDefaultAsync(n => n.Id == id && n.CompanyId == companyId, ct);
        if (note is null) return Result.Failure<SavedNoteDto>(NotFound);

        var lines = await LinesAsync(db.GoodsDispatchNoteLines.AsNoTracking()
                .Where(l => l.GoodsDispatchNoteId == id)
                .Select(l => new Row(l.LineNumber, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)), ct);
        var party = await CustomerAsync(note.CustomerId, ct);
        // A dispatch note has no tax split, so subtotal and total are both TotalAmount and tax is
        // 0. It has no reason, memo or source invoice, and Reference fills the slot that other
        // kinds leave null.
        return Result.Success(new SavedNoteDto(SavedNoteKind.Dispatch, note.DocumentNumber, note.DispatchedDate,
            party.Name, party.Code, party.Phone, party.Email, lines,
            note.TotalAmount, 0, note.TotalAmount, null, null,
            null, null, null, note.Reference,
            note.Status == Domain.Enums.DocumentStatus.Cancelled,
            note.CustomerId, null, false));
    }

    private async Task<IReadOnlyList<SavedNoteLineDto>> LinesAsync(IQueryable<Row> query, CancellationToken ct)
    {
        // Rows are fetched first and sorted in memory. The output is then renumbered from 1, so
        // stored line numbers 2, 5 and 9 become 1, 2 and 3.
        var rows = await query.ToListAsync(ct);
        rows = rows.OrderBy(r => r.LineNumber).ToList();
        // Distinct ids let a single query fetch the product details for every line.
        var ids = rows.Select(r => r.ProductId).Distinct().ToList();
        // IgnoreQueryFilters lets products hidden by global filters still supply a unit of measure
        // and HS code to old notes.
        var products = await db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.UnitOfMeasure, p.HsCode })
            .ToDictionaryAsync(p => p.Id, ct);

        return rows.Select((r, i) =>
        {
            // When a product row is not found, the unit of measure and HS code come out null, and
            // the line is still returned.
            products.TryGetValue(r.ProductId, out var p);
            return new SavedNoteLineDto(i + 1, r.Code, r.Name, r.Quantity, r.UnitPrice, r.Total, p?.UnitOfMeasure, p?.HsCode, r.ProductId);
        }).ToList();
    }

    private async Task<Party> CustomerAsync(Guid id, CancellationToken ct)
    {
        // The print name is used when it is non-empty; otherwise the plain name is used.
        var found = await db.Customers.AsNoTracking().IgnoreQueryFilters().Where(c => c.Id == id)
            .Select(c => new Party(string.IsNullOrEmpty(c.PrintName) ? c.Name : c.PrintName, c.Code, c.Phone, c.Email))
            .FirstOrDefaultAsync(ct);
        // A missing customer yields a placeholder Party named "Customer", so callers never receive
        // null.
        return found ?? new Party("Customer", null, null, null);
    }

    private async Task<Party> SupplierAsync(Guid id, CancellationToken ct)
    {
        var found = await db.Suppliers.AsNoTracking().IgnoreQueryFilters().Where(s => s.Id == id)
            .Select(s => new Party(string.IsNullOrEmpty(s.PrintName) ? s.Name : s.PrintName, s.Code, s.Phone, s.Email))
            .FirstOrDefaultAsync(ct);
        // As with customers, a missing supplier gives a placeholder named "Supplier" instead of
        // null.
        return found ?? new Party("Supplier", null, null, null);
    }

    private async Task<Source?> SaleAsync(Guid? id, CancellationToken ct)
    {
        // A note with no linked invoice gets a null Source, which leaves the number, date and FBR
        // fields of the DTO null.
        if (id is null) return null;
        return await db.SalesInvoices.AsNoTracking().IgnoreQueryFilters().Where(i => i.Id == id)
            .Select(i => new Source(i.InvoiceNumber, i.InvoiceDate, i.FbrInvoiceNumber)).FirstOrDefaultAsync(ct);
    }

    private async Task<Source?> PurchaseAsync(Guid? id, CancellationToken ct)
    {
        if (id is null) return null;
        // The supplier's own bill number is shown when present; otherwise the internal document
        // number is used.
        return await db.PurchaseInvoices.AsNoTracking().IgnoreQueryFilters().Where(i => i.Id == id)
            .Select(i => new Source(i.SupplierBillNumber ?? i.DocumentNumber, i.InvoiceDate, i.SupplierFbrInvoiceNumber)).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Row is the common shape that the four line tables are projected into before LinesAsync
    /// handles them.
    /// </summary>
    private sealed record Row(int LineNumber, Guid ProductId, string Code, string Name, decimal Quantity, decimal UnitPrice, decimal Total);

    private sealed record Party(string Name, string? Code, string? Phone, string? Email);

    private sealed record Source(string Number, DateTime Date, string? Fbr);
}
