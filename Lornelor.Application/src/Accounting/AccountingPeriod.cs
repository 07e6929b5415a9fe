/*
 * Works out a company's financial year: the latest stored, non-deleted year for the company, or
 * else the July-to-June year that holds a given day. It also builds a short display name for a
 * year from its start and end dates.
 */
using System.ComponentModel.DataAnnotations;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public static class AccountingPeriod
{
    /// <summary>The year the date falls in: 1 July to 30 June.</summary>
    public static (DateTime Start, DateTime End) Default(DateTime day)
    {
        // Days from July to December belong to the year that starts that July. Days from January
        // to June belong to the year that started the July before, so a day in March of 2024 gives
        // 2023.
        var year = day.Month >= 7 ? day.Year : day.Year - 1;
        var start = new DateTime(year, 7, 1);
        // Adding a year and stepping back one day ends on 30 June, the day before the next year
        // starts.
        return (start, start.AddYears(1).AddDays(-1));
    }

    /// <summary>The most recent year the company has set up.</summary>
    public static Task<FinancialYear?> LatestAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken) =>
        context.FinancialYears
            .Where(y => y.CompanyId == companyId && !y.IsDeleted)
            .OrderByDescending(y => y.StartDate)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>The year the company is working in right now.</summary>
    public static async Task<(DateTime Start, DateTime End)> CurrentAsync(
        IApplicationDbContext context, Guid companyId, DateTime today, CancellationToken cancellationToken)
    {
        var latest = await LatestAsync(context, companyId, cancellationToken);
        // When a year is stored, its own dates are used as they are. Only a company with no stored
        // year gets the default year around today.
        return latest is null ? Default(today) : (latest.StartDate, latest.EndDate);
    }

    /// <summary>
    /// A start year of 2023 and an end year of 2024 give "FY 2023-24", with the end year cut to two
    /// digits. A year inside one calendar year gives just "FY 2024".
    /// </summary>
    public static string Name(DateTime start, DateTime end) =>
        start.Year == end.Year ? $"FY {start.Year}" : $"FY {start.Year}-{end.Year % 100:00}";
}
