/*
 * Builds, without running them, two queries in one row shape: one over credit notes and one over
 * legacy sales returns. Entity-level filters come first. The projection then fills the customer
 * name and invoice number by correlated subqueries. Filters on those projected names follow, and
 * last the status filter may empty or drop one side.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>A credit note as one row.</summary>
internal static class CreditNoteRows
{
    /// <summary>
    /// The shape shared by both sources; IsOldReturn tells them apart, and Memo and
    /// FbrInvoiceNumber are filled only for credit notes.
    /// </summary>
    internal sealed class Row
    {
        public Guid Id { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public Guid CustomerId { get; init; }
        public decimal Amount { get; init; }
        public DateTime Date { get; init; }
        public string? Reason { get; init; }
        public string? Memo { get; init; }
        public string? InvoiceNumber { get; init; }
        public string? FbrInvoiceNumber { get; init; }
        public bool IsOldReturn { get; init; }
        public DateTime CreatedOn { get; init; }
    }

    /// <summary>
    /// The two sources of the Returns &amp; credit notes list, narrowed the same way for the list and
    /// for its count: the company's credit notes (doc series) and its sales returns (the legacy
    /// "old return" rows; cancelled ones left out). Both are optionally limited to one customer,
    /// to the search text (number, customer, reason, memo, source invoice) and to the list filters
    /// (date window, party, item, amount range). A Status filter naming credit notes drops the
    /// returns (null), one naming returns leaves no notes.
    /// </summary>
    internal static (IQueryable<Row> FromNotes, IQueryable<Row>? OldReturns) Narrow(
        IApplicationDbContext context, Guid companyId, Guid? customerId, string? search, ListFilter? filters)
    {
        // A null filter becomes an empty one, so every optional filter below is skipped.
        var f = filters ?? new ListFilter();
        var term = ListFilter.Term(search);
        var party = f.PartyTerm;
        var product = f.ProductTerm;
        // The status goes through the same Term as the search text and is later matched by
        // substring ("credit", "return").
        var status = ListFilter.Term(f.Status);

        var notes = context.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted);
        // Cancelled returns are left out here; notes get no status condition.
        var returns = context.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.Status != DocumentStatus.Cancelled);

        if (customerId is { } cid)
        {
            notes = notes.Where(n => n.CustomerId == cid);
            returns = returns.Where(r => r.CustomerId == cid);
        }
        // Notes are bounded on CreditDate and returns on ReturnDate; both bounds are inclusive.
        if (f.FromDate is DateTime from)
        {
            notes = notes.Where(n => n.CreditDate >= from);
            returns = returns.Where(r => r.ReturnDate >= from);
        }
        if (f.ToEnd is DateTime to)
        {
            notes = notes.Where(n => n.CreditDate <= to);
            returns = returns.Where(r => r.ReturnDate <= to);
        }
        // The amount range tests Amount on notes and TotalAmount on returns, both ends inclusive.
        if (f.MinAmount is decimal min)
        {
            notes = notes.Where(n => n.Amount >= min);
            returns = returns.Where(r => r.TotalAmount >= min);
        }
        if (f.MaxAmount is decimal max)
        {
            notes = notes.Where(n => n.Amount <= max);
            returns = returns.Where(r => r.TotalAmount <= max);
        }
        // Notes reach their lines by navigation, returns by a correlated query on
        // CustomerReturnId; either way deleted lines are ignored, and a match on name or code is
        // enough.
        if (product is not null)
        {
            notes = notes.Where(n => n.Lines.Any(l => !l.IsDeleted
                && (l.ProductName.ToLower().Contains(product) || l.ProductCode.ToLower().Contains(product))));
            returns = returns.Where(r => context.CustomerReturnLines.Any(l => l.CustomerReturnId == r.Id && !l.IsDeleted
                && (l.ProductName.ToLower().Contains(product) || l.ProductCode.ToLower().Contains(product))));
        }

        // A note whose customer is not found gets an empty name, and one with no matching invoice
        // gets a null InvoiceNumber, through FirstOrDefault.
        var fromNotes = notes.Select(n => new Row
        {
            Id = n.Id,
            DocumentNumber = n.DocumentNumber,
            CustomerId = n.CustomerId,
            CustomerName = context.Customers.Where(c => c.Id == n.CustomerId).Select(c => c.Name).FirstOrDefault() ?? string.Empty,
            Amount = n.Amount,
            Date = n.CreditDate,
            Reason = n.Reason,
            Memo = n.Memo,
            InvoiceNumber = context.SalesInvoices.Where(i => i.Id == n.SalesInvoiceId).Select(i => i.InvoiceNumber).FirstOrDefault(),
            FbrInvoiceNumber = n.FbrInvoiceNumber,
            IsOldReturn = false,
            CreatedOn = n.CreatedOn,
        });
        // Nullable because the status filter below may drop this source entirely.
        IQueryable<Row>? oldReturns = returns.Select(r => new Row
        {
            Id = r.Id,
            DocumentNumber = r.DocumentNumber,
            CustomerId = r.CustomerId,
            CustomerName = context.Customers.Where(c => c.Id == r.CustomerId).Select(c => c.Name).FirstOrDefault() ?? string.Empty,
            Amount = r.TotalAmount,
            Date = r.ReturnDate,
            Reason = r.Reason,
            Memo = null,
            InvoiceNumber = context.SalesInvoices.Where(i => i.Id == r.SalesInvoiceId).Select(i => i.InvoiceNumber).FirstOrDefault(),
            FbrInvoiceNumber = null,
            IsOldReturn = true,
            CreatedOn = r.CreatedOn,
        });

        // Party and search test the projected CustomerName, so they come after the projection.
        if (party is not null)
        {
            fromNotes = fromNotes.Where(x => x.CustomerName.ToLower().Contains(party));
            oldReturns = oldReturns.Where(x => x.CustomerName.ToLower().Contains(party));
        }
        if (term is not null)
        {
            fromNotes = fromNotes.Where(x => x.DocumentNumber.ToLower().Contains(term)
                || x.CustomerName.ToLower().Contains(term)
                || (x.Reason != null && x.Reason.ToLower().Contains(term))
                || (x.Memo != null && x.Memo.ToLower().Contains(term))
                || (x.InvoiceNumber != null && x.InvoiceNumber.ToLower().Contains(term)));
            // Memo is left out of the returns search because it is always null there.
            oldReturns = oldReturns.Where(x => x.DocumentNumber.ToLower().Contains(term)
                || x.CustomerName.ToLower().Contains(term)
                || (x.Reason != null && x.Reason.ToLower().Contains(term))
                || (x.InvoiceNumber != null && x.InvoiceNumber.ToLower().Contains(term)));
        }

        if (status is not null)
        {
            // "credit" is checked first: a status of "credit notes" sets OldReturns to null, while
            // "returns" keeps FromNotes as an always-empty query, since that side is not nullable.
            // A status containing neither word leaves both sides.
            if (status.Contains("credit")) oldReturns = null;
            else if (status.Contains("return")) fromNotes = fromNotes.Where(_ => false);
        }

        // Callers must handle a null OldReturns.
        return (fromNotes, oldReturns);
    }
}
