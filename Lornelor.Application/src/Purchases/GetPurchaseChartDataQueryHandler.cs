/*
 * Builds a per-day purchase total series for a chart covering the last request.Days days up to
 * today. Today comes from the injected clock's local date. The database filters the company's
 * purchase invoices that are not deleted and not cancelled, groups them by InvoiceDate and sums
 * TotalAmount. In memory, the handler then walks every calendar day in the range so that days with
 * no invoices still appear, with 0. Points reuse the sales chart point type, labelled by
 * abbreviated weekday name.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Sales;

namespace Lornelor.Application.Features.Purchases;

public sealed class GetPurchaseChartDataQueryHandler : IRequestHandler<GetPurchaseChartDataQuery, Result<IReadOnlyList<DailySalesChartPoint>>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetPurchaseChartDataQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    {
        _context = context;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<DailySalesChartPoint>>> Handle(GetPurchaseChartDataQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<IReadOnlyList<DailySalesChartPoint>>("No active company for this account. Please sign in again.");
        var today = _dateTime.LocalNow.Date;
        // The range is inclusive at both ends. Days = 7 starts six days before today and yields
        // seven points, and Days = 1 starts today. Zero or a negative value puts startDate after
        // today, so the query matches nothing and the loop adds no points.
        var startDate = today.AddDays(-(request.Days - 1));

        var raw = await _context.PurchaseInvoices
            .AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status != Lornelor.Domain.Enums.DocumentStatus.Cancelled
                && i.InvoiceDate >= startDate && i.InvoiceDate <= today)
            .GroupBy(i => i.InvoiceDate)
            .Select(g => new { Date = g.Key, Amount = g.Sum(i => i.TotalAmount) })
            .ToListAsync(cancellationToken);

        var points = new List<DailySalesChartPoint>();
        for (var d = startDate; d <= today; d = d.AddDays(1))
        {
            // Scans the grouped totals for each day. A day with no group yields null, and the
            // point gets 0m.
            var x = raw.FirstOrDefault(x => x.Date == d);
            // The "ddd" format uses the current culture. A range longer than seven days repeats
            // weekday labels.
            points.Add(new DailySalesChartPoint(d.ToString("ddd"), x?.Amount ?? 0m));
        }

        return Result.Success((IReadOnlyList<DailySalesChartPoint>)points);
    }
}
