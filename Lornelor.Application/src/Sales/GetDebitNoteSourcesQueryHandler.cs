/*
 * Lists one supplier's posted purchase invoices with the quantity still open for a debit note on
 * each line. The newest bills are loaded first. Quantities already used by other non-deleted debit
 * notes and by non-draft supplier returns against those bills are then pooled per product and
 * drawn off line by line. A bill's round-off is offered only if no such return or debit note has
 * already carried one.
 */
using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>Posted invoices of this supplier eligible for debit notes, with the remaining (not yet debited
/// or returned) quantity and rate per line.</summary>
public sealed class GetDebitNoteSourcesQueryHandler : IRequestHandler<GetDebitNoteSourcesQuery, Result<IReadOnlyList<NoteSourceDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetDebitNoteSourcesQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<NoteSourceDto>>> Handle(GetDebitNoteSourcesQuery request, CancellationToken ct)
    {
        // With no company in the tenant scope, the handler fails before running any query.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<NoteSourceDto>>();

        // Take is clamped to 1..1000, so zero or a negative value still yields at most one bill,
        // and a very large value yields at most 1000.
        var bills = await _context.PurchaseInvoices.AsNoTracking().Include(b => b.Lines)
            .Where(b => b.CompanyId == companyId && b.SupplierId == request.SupplierId && !b.IsDeleted && b.Status == DocumentStatus.Posted)
            .OrderByDescending(b => b.InvoiceDate).ThenByDescending(b => b.CreatedOn).Take(Math.Clamp(request.Take, 1, 1000))
            .ToListAsync(ct);
        var ids = bills.Select(b => b.Id).ToList();

        // The debit note named by ExceptNoteId is excluded, so its own lines do not reduce the
        // remaining quantity.
        var debited = await _context.SupplierDebitNotes.AsNoTracking().Where(n => n.PurchaseInvoiceId != null && ids.Contains(n.PurchaseInvoiceId.Value) && !n.IsDeleted && n.Id != request.ExceptNoteId)
            .SelectMany(n => n.Lines.Where(l => !l.IsDeleted), (n, l) => new { BillId = n.PurchaseInvoiceId!.Value, l.ProductId, l.Quantity })
            .ToListAsync(ct);

        // Supplier returns against these bills also reduce what is left to debit.
        debited.AddRange(await _context.SupplierReturns.AsNoTracking().Join(_context.SupplierReturnLines.AsNoTracking(), r => r.Id, l => l.SupplierReturnId, (r, l) => new { r, l })
            .Where(x => x.r.PurchaseInvoiceId != null && ids.Contains(x.r.PurchaseInvoiceId.Value) && !x.r.IsDeleted && !x.l.IsDeleted && x.r.Status != DocumentStatus.Draft)
            .Select(x => new { BillId = x.r.PurchaseInvoiceId!.Value, x.l.ProductId, x.l.Quantity }).ToListAsync(ct));

        // Bills whose round-off a return or a debit note already carries.
        var rounded = bills.Where(b => b.RoundOffAmount != 0).Select(b => b.Id).ToList();
        HashSet<Guid> roundOffTaken;
        // The round-off queries run only when some loaded bill has a nonzero round-off. Otherwise
        // an empty set is used and no query is made.
        if (rounded.Count == 0)
        {
            roundOffTaken = new HashSet<Guid>();
        }
        else
        {
            var returned = await _context.SupplierReturns.AsNoTracking()
                .Where(r => r.PurchaseInvoiceId != null && rounded.Contains(r.PurchaseInvoiceId.Value) && !r.IsDeleted && r.Status != DocumentStatus.Draft && r.RoundOffAmount != 0)
                .Select(r => r.PurchaseInvoiceId!.Value).ToListAsync(ct);
            var noted = await _context.SupplierDebitNotes.AsNoTracking()
                .Where(n => n.PurchaseInvoiceId != null && rounded.Contains(n.PurchaseInvoiceId.Value) && !n.IsDeleted && n.RoundOffAmount != 0)
                .Select(n => n.PurchaseInvoiceId!.Value).ToListAsync(ct);
            // Several returns or notes on the same bill collapse into one entry in the set.
            roundOffTaken = returned.Concat(noted).ToHashSet();
        }

        return Result.Success<IReadOnlyList<NoteSourceDto>>(bills.Select(b =>
        {
            // Sums the quantity already used on this bill, per product.
            var left = debited.Where(d => d.BillId == b.Id).GroupBy(d => d.ProductId).ToDictionary(g => g.Key, g => g.Sum(d => d.Quantity));
            var lines = new List<NoteSourceLineDto>();
            foreach (var l in b.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber))
            {
                // Used quantity is drawn from lines in LineNumber order, so a product split over
                // lines drains the first line first. For example, with lines of 5 and 3 and 6
                // used, the first line keeps 0 and the second keeps 2.
                var taken = Math.Min(l.Quantity, left.GetValueOrDefault(l.ProductId));
                // A product with no usage gets 0 from GetValueOrDefault, so its missing key is
                // never indexed.
                if (taken > 0) left[l.ProductId] -= taken;
                lines.Add(new NoteSourceLineDto(l.ProductId, l.ProductName, l.Quantity, l.Quantity - taken, l.UnitPrice));
            }
            // The round-off is set to 0 when a return or debit note already carries it.
            return new NoteSourceDto(b.Id, b.DocumentNumber, b.InvoiceDate, b.SubTotal, b.TaxAmount, b.TotalAmount, b.SupplierFbrInvoiceNumber, lines,
                0m, roundOffTaken.Contains(b.Id) ? 0 : b.RoundOffAmount);
        }).ToList());
    }
}
