using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>A debit note as one row.</summary>
internal static class DebitNoteRows
{
    /// <summary>
    /// Read-only once built. The non-null strings default to empty, and the nullable ones may be
    /// absent.
    /// </summary>
    internal sealed class Row
    {
        public Guid Id { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public decimal SubTotal { get; init; }
        public decimal TaxAmount { get; init; }
        public decimal Amount { get; init; }
        public DateTime Date { get; init; }
        public string? Reason { get; init; }
        public string? Memo { get; init; }
        public string? BillNumber { get; init; }
        public bool IsOldReturn { get; init; }
        public decimal RoundOff { get; init; }
    }

    /// <summary>
    /// The debit notes and the old purchase returns of the company that the search text and
    /// filters select, as two row queries kept apart so each can be paged or counted on the
    /// database. The search matches the number or the supplier; the party filter the supplier;
    /// the item filter a line's code or name. Cancelled returns show only under the "cancelled"
    /// status, which debit notes (never cancelled, only replaced) don't have.
    /// </summary>
    internal static (IQueryable<Row> Current, IQueryable<Row> OldReturns) Narrow(
        IApplicationDbContext context, Guid companyId, string? searchText, ListFilter? filters)
    {
        var f = filters ?? new ListFilter();
        var cancelledOnly = f.Status == "cancelled";
        var search = ListFilter.Term(searchText);
        var suppliers = context.Suppliers.AsNoTracking();
        var bills = context.PurchaseInvoices.AsNoTracking();

        var notes = context.SupplierDebitNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted && !cancelledOnly);
        if (f.FromDate is { } from) notes = notes.Where(n => n.DebitDate >= from);
        if (f.ToEnd is { } to) notes = notes.Where(n => n.DebitDate <= to);
        if (f.MinAmount is { } min) notes = notes.Where(n => n.Amount >= min);
        if (f.MaxAmount is { } max) notes = notes.Where(n => n.Amount <= max);
        if (f.ProductTerm is { } item)
            notes = notes.Where(n => n.Lines.Any(l => !l.IsDeleted && (l.ProductName.ToLower().Contains(item) || l.ProductCode.ToLower().Contains(item))));

        var current =
            from n in notes
            join s in suppliers on n.SupplierId equals s.Id
            join b in bills on n.PurchaseInvoiceId equals (Guid?)b.Id into bs
            from b in bs.DefaultIfEmpty()
            select new Row
            {
                Id = n.Id,
                DocumentNumber = n.DocumentNumber,
                SupplierName = s.Name,
                SubTotal = n.SubTotal,
                TaxAmount = n.TaxAmount,
                Amount = n.Amount,
                Date = n.DebitDate,
                Reason = n.Reason,
                Memo = n.Memo,
                BillNumber = b != null ? b.DocumentNumber : null,
                IsOldReturn = false,
                RoundOff = n.RoundOffAmount,
            };

        var returns = context.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted
                        && (cancelledOnly ? r.Status == DocumentStatus.Cancelled : r.Status != DocumentStatus.Cancelled));
        if (f.FromDate is { } rFrom) returns = returns.Where(r => r.ReturnDate >= rFrom);
        if (f.ToEnd is { } rTo) returns = returns.Where(r => r.ReturnDate <= rTo);
        if (f.MinAmount is { } rMin) returns = returns.Where(r => r.TotalAmount >= rMin);
        if (f.MaxAmount is { } rMax) returns = returns.Where(r => r.TotalAmount <= rMax);
        if (f.ProductTerm is { } rItem)
            returns = returns.Where(r => r.Lines.Any(l => !l.IsDeleted && (l.ProductName.ToLower().Contains(rItem) || l.ProductCode.ToLower().Contains(rItem))));

        var oldReturns =
            from r in returns
            join s in suppliers on r.SupplierId equals s.Id
            join b in bills on r.PurchaseInvoiceId equals (Guid?)b.Id into bs
            from b in bs.DefaultIfEmpty()
            select new Row
            {
                Id = r.Id,
                DocumentNumber = r.DocumentNumber,
                SupplierName = s.Name,
                // The goods value: the total less its tax and round-off.
                SubTotal = r.TotalAmount - r.TaxAmount - r.RoundOffAmount,
                TaxAmount = r.TaxAmount,
                Amount = r.TotalAmount,
                Date = r.ReturnDate,
                Reason = r.Reason,
                Memo = null,
                BillNumber = b != null ? b.DocumentNumber : null,
                IsOldReturn = true,
                RoundOff = r.RoundOffAmount,
            };

        // Party and search filters test the supplier name, so they come after the join.
        if (f.PartyTerm is { } party)
        {
            current = current.Where(x => x.SupplierName.ToLower().Contains(party));
            oldReturns = oldReturns.Where(x => x.SupplierName.ToLower().Contains(party));
        }
        if (search != null)
        {
            current = current.Where(x => x.DocumentNumber.ToLower().Contains(search) || x.SupplierName.ToLower().Contains(search));
            oldReturns = oldReturns.Where(x => x.DocumentNumber.ToLower().Contains(search) || x.SupplierName.ToLower().Contains(search));
        }
        return (current, oldReturns);
    }
}
