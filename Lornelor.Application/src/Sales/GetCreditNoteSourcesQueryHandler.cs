using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Builds one source per invoice from three reads: invoices, credited quantities and rounding
/// already taken.
/// </summary>
public sealed class GetCreditNoteSourcesQueryHandler : IRequestHandler<GetCreditNoteSourcesQuery, Result<IReadOnlyList<NoteSourceDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetCreditNoteSourcesQueryHandler(IApplicationDbContext context) => _db = context;

    public async Task<Result<IReadOnlyList<NoteSourceDto>>> Handle(GetCreditNoteSourcesQuery request, CancellationToken ct)
    {
        // The company comes from the tenant scope; without one the handler returns the
        // missing-company result and queries nothing.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<NoteSourceDto>>();

        // Posted, undeleted invoices, newest first. Take is clamped, so 0 becomes 1 and 5000
        // becomes 1000.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Lines)
            .Where(i => i.CompanyId == companyId
                     && i.CustomerId == request.CustomerId
                     && !i.IsDeleted
                     && i.Status == DocumentStatus.Posted)
            .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.CreatedOn)
            .Take(Math.Clamp(request.Take, 1, 1000))
            .ToListAsync(ct);

        // Returns and notes are matched to this id list only; an empty list means nothing counts
        // as credited.
        var ids = invoices.Select(i => i.Id).ToList();

        // Credited quantity per (invoice, product) = every active note line
        // on those invoices, summed from the document itself.
        var credited = await _db.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.SalesInvoiceId != null && ids.Contains(n.SalesInvoiceId.Value) && !n.IsDeleted
                     && n.Id != request.ExceptNoteId)
            .SelectMany(n => n.Lines.Where(l => !l.IsDeleted), (n, l) => new { InvoiceId = n.SalesInvoiceId!.Value, l.ProductId, l.Quantity })
            .ToListAsync(ct);

        // Quantity already taken back by a sales return on those invoices
        // counts as credited too (cancelled returns excepted).
        credited.AddRange(await _db.CustomerReturns.AsNoTracking()
            .Join(_db.CustomerReturnLines.AsNoTracking(),
                r => r.Id, l => l.CustomerReturnId,
                (r, l) => new { r, l })
            .Where(x => x.r.SalesInvoiceId != null && ids.Contains(x.r.SalesInvoiceId.Value)
                     && !x.r.IsDeleted && !x.l.IsDeleted
                     && x.r.Status != DocumentStatus.Cancelled)
            .Select(x => new { InvoiceId = x.r.SalesInvoiceId!.Value, x.l.ProductId, x.l.Quantity })
            .ToListAsync(ct));

        // Invoices whose rounding back-adjustment a return or note has
        // already booked — the adjustment reads owed only until one has.
        var rounded = invoices.Where(i => i.RoundOffAmount != 0).Select(i => i.Id).ToList();
        HashSet<Guid> roundOffTaken = [];
        // When no invoice carries rounding, the return and note lookups are skipped.
        if (rounded.Count > 0)
        {
            var fromReturns = await _db.CustomerReturns.AsNoTracking()
                .Where(r => r.SalesInvoiceId != null && rounded.Contains(r.SalesInvoiceId.Value)
                         && !r.IsDeleted && r.Status != DocumentStatus.Cancelled && r.RoundOffAmount != 0)
                .Select(r => r.SalesInvoiceId!.Value).ToListAsync(ct);
            var fromNotes = await _db.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.SalesInvoiceId != null && rounded.Contains(n.SalesInvoiceId.Value)
                         && !n.IsDeleted && n.RoundOffAmount != 0)
                .Select(n => n.SalesInvoiceId!.Value).ToListAsync(ct);
            // Any one return or note with non-zero rounding marks its invoice, and duplicates
            // collapse in the set.
            roundOffTaken = fromReturns.Concat(fromNotes).ToHashSet();
        }

        return Result.Success<IReadOnlyList<NoteSourceDto>>(invoices.Select(i =>
        {
            // Credited products that match no live invoice line are simply never consumed.
            var creditedByProduct = credited.Where(c => c.InvoiceId == i.Id).GroupBy(c => c.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(c => c.Quantity));
            var lines = new List<NoteSourceLineDto>();
            // LineNumber ascending = the order the note form renders an invoice's own rows,
            // so a mixed-tax single note consumes each line's remaining balance in the SAME
            // order it displays — not whatever order the navigation collection happens to hold.
            foreach (var l in i.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber))
            {
                // A product's credited quantity is spent line by line, each line capped at its own
                // quantity. Example: lines of 10 and 5 of one product with 12 credited give
                // remaining 0 and 3.
                var used = Math.Min(l.Quantity, creditedByProduct.GetValueOrDefault(l.ProductId));
                // Deduct what this line absorbed so a later line of the same product only sees the
                // leftover.
                if (used > 0) creditedByProduct[l.ProductId] -= used;
                lines.Add(new NoteSourceLineDto(l.ProductId, l.ProductName, l.Quantity, l.Quantity - used, l.UnitPrice));
            }
            // Further tax, FED and advance tax are summed into one figure. Rounding drops to 0
            // once it has been taken.
            return new NoteSourceDto(i.Id, i.InvoiceNumber, i.InvoiceDate,
                i.ValueExcludingSalesTax, i.TaxAmount, i.TotalAmount, i.FbrInvoiceNumber, lines,
                i.FurtherTaxAmount + i.FedPayableAmount + i.AdvanceTaxAmount,
                roundOffTaken.Contains(i.Id) ? 0 : i.RoundOffAmount);
        }).ToList());
    }
}
