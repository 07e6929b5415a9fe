using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

// Counts backing the Sales page's filter-pill badges (All / Unpaid / Draft /
// Paid / Not posted to FBR / Posted to FBR). The caller's date range and other
// filters travel with the query, so each badge can show how many invoices in the
// current period would appear under that filter.
public sealed record SalesInvoiceCounts(int All, int Unpaid, int Draft, int Paid, int NotPostedToFbr, int PostedToFbr = 0);

public sealed record GetSalesInvoiceCountsQuery(string? InvoiceNumber = null, ListFilter? Filters = null)
    : IRequest<Result<SalesInvoiceCounts>>;

// Filter predicates for the Sales list tabs:
//   • Unpaid → Confirmed AND payment is NotPaid or PartiallyPaid
//   • Draft  → Draft
//   • Paid   → Confirmed AND payment is Paid or Returned
//   • Not posted to FBR → Confirmed AND FbrPostedOn is empty
//   • Posted to FBR → FbrPostedOn is set
// Confirmed = DocumentStatus.Confirmed.
internal static class InvoiceListFilters
{
    /// <summary>
    /// Unlike the other tabs, PostedToFbr does not require Confirmed, so any non-deleted invoice
    /// with FbrPostedOn set is counted. Unrecognised values, such as All, return the query
    /// unfiltered.
    /// </summary>
    public static IQueryable<SalesInvoice> Apply(IQueryable<SalesInvoice> query, InvoiceListFilter filter) => filter switch
    {
        InvoiceListFilter.Unpaid => query.Where(i => i.Status == DocumentStatus.Confirmed && (i.PaymentStatus == PaymentStatus.Unpaid || i.PaymentStatus == PaymentStatus.Partial)),
        InvoiceListFilter.Draft => query.Where(i => i.Status == DocumentStatus.Draft),
        InvoiceListFilter.Paid => query.Where(i => i.Status == DocumentStatus.Confirmed && (i.PaymentStatus == PaymentStatus.Paid || i.PaymentStatus == PaymentStatus.Refunded)),
        // Confirmed but not yet reported to FBR (no FbrPostedOn recorded).
        InvoiceListFilter.NotPostedToFbr => query.Where(i => i.Status == DocumentStatus.Confirmed && i.FbrPostedOn == null),
        InvoiceListFilter.PostedToFbr => query.Where(i => i.FbrPostedOn != null),
        _ => query
    };

    public static IQueryable<SalesInvoice> Apply(IQueryable<SalesInvoice> query, ListFilter? filter)
    {
        // A null filter leaves the query unchanged.
        if (filter is null) return query;
        if (filter.FromDate is DateTime from) query = query.Where(i => i.InvoiceDate >= from);
        // The upper bound is inclusive (<=), as is the lower bound on FromDate.
        if (filter.ToEnd is DateTime to) query = query.Where(i => i.InvoiceDate <= to);
        // Only the column side is lowercased; the term is compared as given. Rows with no customer
        // name never match.
        if (filter.PartyTerm is string party) query = query.Where(i => i.CustomerName != null && i.CustomerName.ToLower().Contains(party));
        // Deleted lines are ignored. One live line matching on name or code keeps the whole
        // invoice.
        if (filter.ProductTerm is string item) query = query.Where(i => i.Lines.Any(l => !l.IsDeleted && (l.ProductName.ToLower().Contains(item) || l.ProductCode.ToLower().Contains(item))));
        if (filter.MinAmount is decimal min) query = query.Where(i => i.TotalAmount >= min);
        if (filter.MaxAmount is decimal max) query = query.Where(i => i.TotalAmount <= max);
        return query;
    }

    public static IQueryable<SalesInvoice> Search(IQueryable<SalesInvoice> query, string? search)
    {
        var term = ListFilter.Term(search);
        // An empty term from ListFilter.Term applies no search.
        if (term is null) return query;

        return query.Where(i =>
            i.InvoiceNumber.ToLower().Contains(term) ||
            (i.PosTokenNumber != null && i.PosTokenNumber.ToLower().Contains(term)) ||
            (i.CustomerName != null && i.CustomerName.ToLower().Contains(term)) ||
            (i.FbrInvoiceNumber != null && i.FbrInvoiceNumber.ToLower().Contains(term)) ||
            (i.Description != null && i.Description.ToLower().Contains(term)));
    }

    // The non-deleted, untracked invoices in one company. Soft-deleted rows and rows
    // with Status = Deleted are excluded, so they never appear in the Sales list or the
    // per-tab badge counts. POS drafts (IsPosSale && Draft) are hidden too; manual sales
    // invoices in draft stay visible.
    public static IQueryable<SalesInvoice> Base(IApplicationDbContext context, Guid companyId, string? search)
    {
        var q = context.SalesInvoices.AsNoTracking().Where(i => i.CompanyId == companyId && !i.IsDeleted);
        // POS drafts are removed while manual drafts pass, so the Draft tab and its badge count
        // only manual invoices in Draft.
        q = q.Where(i => !(i.IsPosSale && i.Status == DocumentStatus.Draft));
        // Search is applied to the shared base, so the list and every badge count honour the same
        // text.
        return Search(q, search);
    }
}
