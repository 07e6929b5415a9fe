/*
 * Builds a per-day sales-total series for a chart, covering the last request.Days days up to today
 * for the current company. It groups invoice totals by invoice date in one database query. It then
 * walks every day in the range and fills gaps with zero.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

public sealed class GetInvoiceChartDataQueryHandler : IRequestHandler<
    GetInvoiceChartDataQuery,
    Result<IReadOnlyList<DailySalesChartPoint>>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetInvoiceChartDataQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    {
        _context = context;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<DailySalesChartPoint>>> Handle(
        GetInvoiceChartDataQuery request,
        CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<IReadOnlyList<DailySalesChartPoint>>("No active company for this account. Please sign in again.");

        var today = _dateTime.LocalNow.Date;
        // With Days = 7 and today the 10th, startDate is the 4th, which gives seven inclusive
        // days.
        var startDate = today.AddDays(-(request.Days - 1));

        var rows = await SalesInvoiceReporting
            .ForReporting(_context.SalesInvoices.AsNoTracking(), companyId)
            .Where(i => i.InvoiceDate >= startDate && i.InvoiceDate <= today)
            .GroupBy(i => i.InvoiceDate)
            .Select(g => new { Date = g.Key, Amount = g.Sum(i => i.TotalAmount) })
            .ToListAsync(cancellationToken);

        var dataPoints = new List<DailySalesChartPoint>();
        for (var i = 0; i < request.Days; i++)
        {
            var date = startDate.AddDays(i);
            var row = rows.FirstOrDefault(x => x.Date == date);
            // These are short day names from the current culture, so ranges longer than seven days
            // repeat labels.
            var label = date.ToString("ddd");
            // Days without invoices get 0, so the list always holds exactly Days points.
            dataPoints.Add(new DailySalesChartPoint(label, row?.Amount ?? 0m));
        }

        return Result.Success<IReadOnlyList<DailySalesChartPoint>>(dataPoints);
    }
}
