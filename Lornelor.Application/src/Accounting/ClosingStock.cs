/*
 * Builds one row per month of a book year with the closing-stock figure the books show, any
 * entered amount and its frozen flag, and the month's gross profit and percentage. The company
 * comes from the tenant scope, then its options and year data are loaded. The months are walked in
 * order, and each month's closing figure becomes the next month's opening stock.
 */
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public sealed record ClosingStockMonth(
    DateTime Month,
    decimal BooksFigure,
    decimal? Entered,
    bool Frozen,
    decimal Sales = 0,
    decimal GrossProfit = 0,
    decimal? GpPercent = null);

public sealed record GetClosingStockQuery(DateTime YearEnd) :
    MediatR.IRequest<Result<IReadOnlyList<ClosingStockMonth>>>;

public sealed class GetClosingStockQueryHandler(
    Common.Interfaces.IApplicationDbContext db)
    : MediatR.IRequestHandler<GetClosingStockQuery, Result<IReadOnlyList<ClosingStockMonth>>>
{
    public async Task<Result<IReadOnlyList<ClosingStockMonth>>> Handle(
        GetClosingStockQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ClosingStockMonth>>();

        var options = await Company.CompanyOptions.LoadAsync(db, companyId, ct);
        var year = await ClosingStocks.YearAsync(db, companyId, request.YearEnd, ct);
        var rows = new List<ClosingStockMonth>();
        // The first month's opening stock is the adjusted figure for the day before the year
        // starts.
        var previous = ClosingStocks.Adjustment(
            options.Statements.ClosingStock, year.First.AddDays(-1), year.BooksBefore);

        // the gross profit the books show each month and its percentage: sales less the
        // cost adjusted by the opening and closing stock
        foreach (var month in year.Months)
        {
            var figure = ClosingStocks.Adjustment(options.Statements.ClosingStock, month.End, month.Books);
            // For example, sales 1000, cost 600, opening 200 and closing 300 give 1000 - (600 +
            // 200 - 300) = 500.
            var grossProfit = month.Sales - (month.Cost + previous - figure);
            var entry = options.Statements.ClosingStock.FirstOrDefault(c => c.Month.Date == month.End);
            // The percentage is null when sales are zero, because it divides by sales; 500 over
            // 1000 gives 50.00.
            rows.Add(new ClosingStockMonth(
                month.End, month.Books, entry?.Amount, entry?.Frozen ?? false,
                month.Sales, grossProfit,
                month.Sales == 0 ? null : Math.Round(grossProfit / month.Sales * 100, 2)));
            previous = figure;
        }

        return Result.Success<IReadOnlyList<ClosingStockMonth>>(rows);
    }
}
