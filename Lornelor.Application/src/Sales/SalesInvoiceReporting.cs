using System.Linq;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// "A sale" for a count, a total or a figure read straight off the invoices: the company's own, not deleted,
/// not a draft and not cancelled. Every screen that counts or totals invoices uses this, so a figure and the
/// report behind it always agree.
/// </summary>
internal static class SalesInvoiceReporting
{
    /// <summary>
    /// Only Draft and Cancelled are left out, so any other status, including one added later,
    /// counts as a sale.
    /// </summary>
    public static IQueryable<SalesInvoice> ForReporting(this IQueryable<SalesInvoice> query, Guid companyId) =>
        query.Where(i => i.CompanyId == companyId
            && !i.IsDeleted
            && i.Status != DocumentStatus.Draft
            && i.Status != DocumentStatus.Cancelled);
}
