using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Fills the closing stock of each finished month of a financial year, either
/// as on the books or rebuilt with a gross profit ratio, and saves the result
/// once. Frozen, locked and not yet begun months are left as they are; months
/// already entered are kept unless the request asks to replace them.
/// </summary>
public sealed class FillClosingStockCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser)
    : IRequestHandler<FillClosingStockCommand, Result<ClosingStockFillResult>>
{
    public async Task<Result<ClosingStockFillResult>> Handle(
        FillClosingStockCommand request, CancellationToken ct)
    {
        var deny = PermissionGuard.Deny(currentUser, "CanManageCompany", "enter closing stock");
        if (deny is not null) return Result.Failure<ClosingStockFillResult>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ClosingStockFillResult>();

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure<ClosingStockFillResult>("Company not found.");
        var options = CompanyOptions.Parse(company.SettingsJson);
        if (!options.Features.ManualClosingStock)
            return Result.Failure<ClosingStockFillResult>("Closing stock entered by hand is off in Company Settings.");

        decimal ratio = 0m;
        if (request.Basis == ClosingStockBasis.GpRatio)
        {
            // Null, negative and 100 or above are refused. At 25, the ratio is 0.25 and the
            // month's sales are costed at 0.75 of their value.
            if (request.GpPercent is null or < 0m or >= 100m)
                return Result.Failure<ClosingStockFillResult>("Enter the gross profit ratio as a percent from 0 to below 100.");
            ratio = request.GpPercent.Value / 100m;
        }

        var year = await ClosingStocks.YearAsync(db, companyId, request.YearEnd, ct);
        var stocks = options.Statements.ClosingStock.ToList();

        var frozen = new List<DateTime>(); var locked = new List<DateTime>();
        var notStarted = new List<DateTime>(); var zero = new List<DateTime>();
        int filled = 0, kept = 0;

        // None of it is saved until the whole run is through.
        var fy = year.First; var adjBefore = ClosingStocks.Adjustment(stocks, fy.AddDays(-1), year.BooksBefore);
        foreach (var m in year.Months)
        {
            var already = stocks.FirstOrDefault(c => c.Month.Date == m.End);
            // Frozen is tested first, so a frozen month is reported as frozen even when it hasn't
            // begun or ReplaceEntered is off.
            if (already is { Frozen: true }) { frozen.Add(m.End); }
            else
            {
                fy = m.End.AddDays(1);
                // fy is the next month's first day, so one month back is this month's first day. A
                // month is skipped only when that day is after today.
                if (fy.AddMonths(-1) > DateTime.Today)
                {
                    // A month that hasn't begun has no stock to fill yet.
                    notStarted.Add(m.End);
                }
                else if (already is not null && !request.ReplaceEntered) { kept++; }
                else if (await BooksLock.CheckAsync(db, companyId, m.End, ct) is not null) { locked.Add(m.End); }
                else
                {
                    // On the books, the month's book stock; otherwise rebuilt from
                    // the books, the month's cost and the carried adjustment, less
                    // the cost of the month's sales at the ratio.
                    decimal stock = request.Basis == ClosingStockBasis.Books
                        ? m.Books
                        : Math.Round(m.Books + m.Cost + adjBefore - (1m - ratio) * m.Sales, 2);
                    // Either basis can come out negative. Such a figure is stored as zero and the
                    // month is named in the message.
                    if (stock < 0m) { zero.Add(m.End); stock = 0m; }

                    // Any kept entry for the month is dropped first, so the list holds one entry
                    // per month end.
                    stocks.RemoveAll(c => c.Month.Date == m.End);
                    stocks.Add(new ClosingStockEntry { Month = m.End, Amount = stock, Frozen = false });
                    filled++;
                }
            }
            // This runs for every month, skipped or not, and only after the new entry is added.
            // The next month's rebuild therefore carries this month's figure as it now stands.
            adjBefore = ClosingStocks.Adjustment(stocks, m.End, m.Books);
        }

        // With nothing filled, the company settings are not rewritten.
        if (filled > 0)
        {
            var updated = options with
            {
                Statements = options.Statements with
                {
                    ClosingStock = stocks.OrderBy(c => c.Month).ToList()
                }
            };
            var who = currentUser.UserId?.ToString() ?? currentUser.Username;
            company.SetSettings(updated.ToJson(), who);
            await db.SaveChangesAsync(who, ct);
        }

        var lines = new List<string>
        {
            filled == 0 ? "No month was filled." : $"Filled {filled} month(s).",
        };
        if (kept > 0) lines.Add($"Kept {kept} month(s) already entered.");
        if (frozen.Count > 0) lines.Add($"Frozen, not changed: {Months(frozen)}.");
        if (locked.Count > 0) lines.Add($"Locked, not changed: {Months(locked)}.");
        if (notStarted.Count > 0) lines.Add($"Not begun yet: {Months(notStarted)}.");
        if (zero.Count > 0) lines.Add($"Set to zero, as the ratio would make the stock negative: {Months(zero)}.");

        return Result.Success(new ClosingStockFillResult(
            filled, kept, frozen, locked, notStarted, zero, string.Join(" ", lines)));
    }

    internal static string Months(List<DateTime> d) => string.Join(", ", d.Select(x => x.ToString("MMM yyyy")));
}
