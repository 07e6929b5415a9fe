using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Shared query scopes for the purchase-side reports.
/// </summary>
internal static class PurchaseReportHelpers
{
    /// <summary>
    /// The company's bills that are neither deleted nor cancelled, optionally bounded
    /// by invoice date (both ends inclusive, compared by date).
    /// </summary>
    public static IQueryable<PurchaseInvoice> ConfirmedBills(IApplicationDbContext context, Guid companyId, DateTime? from, DateTime? to)
    {
        var bills = context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status != DocumentStatus.Cancelled);
        // A null bound leaves that end of the range open.
        if (from.HasValue)
        {
            var f = from.Value;
            // Only the date part of each bound counts. A "to" value of 15:00 is compared against
            // midnight of that day, and InvoiceDate is compared as stored.
            bills = bills.Where(i => i.InvoiceDate >= f.Date);
        }
        if (to.HasValue)
        {
            var t = to.Value;
            bills = bills.Where(i => i.InvoiceDate <= t.Date);
        }
        return bills;
    }
}
