using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Employer end-of-service-benefit reserve — the books. Pure functions shared by the
/// gratuity booking and the reserve reports, so the provision is calculated in exactly one place.
///
/// Method: the monthly basis ÷ 30 × the configured days per year × the counted years.
/// Basis: basic, or basic + fixed allowances when the Gratuity setting says "On gross".
/// </summary>
public static class GratuityBook
{
    /// <summary>"What we owe" — days of service ÷ 365.25, rounded to two decimals; 0 without a join date or before it.</summary>
    public static decimal ServiceYears(DateTime? joinedOn, DateTime asOf)
    {
        // 730 days ÷ 365.25 = 1.9986, which rounds to 2.00, so a fractional value can reach a
        // whole year a day or two early.
        if (joinedOn is not { } j || asOf.Date < j.Date) return 0m;
        decimal days = (asOf.Date - j.Date).Days;
        return Math.Round(days / 365.25m, 2);
    }

    /// <summary>"The reserve basis" — whole years of service, plus one when the remaining months reach the configured round-up threshold (if it is above zero).</summary>
    public static decimal CountedYears(DateTime? joinedOn, DateTime asOf, GratuityOptions o)
    {
        if (joinedOn is not { } j || asOf.Date < j.Date) return 0m;
        // Whole months between the dates; the day of the month completes them.
        int months = (asOf.Year - j.Year) * 12 + asOf.Month - j.Month - (asOf.Day < j.Day ? 1 : 0);
        // Example: joined on the 15th and measured on the 14th twenty-nine months later gives 29
        // months, so 2 whole years and 5 spare months. A threshold of 5 counts 3 years, and a
        // threshold of 6 counts 2.
        int wholeYears = months / 12;
        int partial = months % 12;
        return wholeYears + (o.RoundUpMonths is > 0 and var r && partial >= r ? 1 : 0);
    }

    /// <summary>Monthly basis of "On gross": basic + fixed allowances; "On basic": basic.</summary>
    public static decimal MonthlyBasis(Employee e, GratuityOptions o) =>
        o.OnGross ? e.BasicSalary + e.MonthlyAllowances : e.BasicSalary;

    /// <summary>Amount for a span of years: basis ÷ 30 × days per year × years, rounded to whole units away from zero.</summary>
    public static decimal For(decimal monthlyBasis, decimal years, GratuityOptions o) =>
        Math.Round(monthlyBasis / 30m * o.DaysPerYear * years, 0, MidpointRounding.AwayFromZero);

    // ---- Loads: two queries, the calculation in code.

    public static async Task<IReadOnlyList<GratuityRowDto>> LoadAsync(
        IApplicationDbContext db, Guid companyId, GratuityOptions o, DateTime asOf,
        IReadOnlyCollection<Guid>? employeeIds, CancellationToken ct)
    {
        var query = db.Employees.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted);
        // Null means every employee of the company. An empty collection matches no one.
        if (employeeIds != null)
            query = query.Where(e => employeeIds.Contains(e.Id));
        // Ordering by code keeps the row order stable for the books and reports.
        var employees = await query.OrderBy(e => e.Code).ToListAsync(ct);

        // Gratuity entries as of the date, grouped per employee.
        var provided = await db.GratuityEntries.AsNoTracking()
            .Where(g => g.CompanyId == companyId && !g.IsDeleted && g.Date <= asOf)
            .GroupBy(g => g.EmployeeId)
            .Select(g => new { g.Key, Total = g.Sum(x => x.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Total, ct);

        var rows = employees.Select(e =>
        {
            var basis = MonthlyBasis(e, o);
            // The fractional years decide whether the minimum service is met and drive the accrued
            // figure. The counted years alone decide the amount to provide.
            var years = ServiceYears(e.JoinedOn, asOf);
            var counted = CountedYears(e.JoinedOn, asOf, o);
            // Provision as of the date — only from the minimum years of service on.
            var toProvide = years >= o.MinYears ? For(basis, counted, o) : 0m;
            // For whoever is active, the accumulation as of that date (for reference).
            var accrued = e.IsActive ? For(basis, years, o) : 0m;

            // Employees with no entries up to the date get 0 as already provided.
            return new GratuityRowDto(e.Id, e.Code, e.Name, e.IsActive, e.JoinedOn, years, counted, basis, toProvide, accrued, provided.GetValueOrDefault(e.Id));
        })
        .Where(r => employeeIds != null || r.IsActive || r.Provided != 0m)   // inactive show only if they still have entries booked, or are asked for by id
        .ToList();

        return rows;
    }

    /// <summary>Provision per employee, with the month's closing date as the point of calculation — for the booking and its preview.</summary>
    internal static async Task<Dictionary<Guid, decimal>> MonthProvisionAsync(
        IApplicationDbContext db, Guid companyId, GratuityOptions o, DateTime month, IReadOnlyCollection<Guid>? employeeIds, CancellationToken ct)
    {
        // Any day of the month gives that month's last day. Stepping to the next month's first day
        // and back one day covers months of 28 to 31 days.
        var end = new DateTime(month.Year, month.Month, 1).AddMonths(1).AddDays(-1);
        var rows = await LoadAsync(db, companyId, o, end, employeeIds, ct);
        return rows.Where(r => r.JoinedOn != null && r.ToProvide != 0m).ToDictionary(r => r.EmployeeId, r => r.ToProvide);
    }
}

// ---- Query: Employer-end-of-service books as of the date (default: today).

public sealed record GetGratuityBookQuery(DateTime? AsOf = null) : IRequest<Result<GratuityBookDto>>;

/// <summary>The calculation scheme applied + the rows per employee.</summary>
public sealed record GratuityBookDto(GratuityOptions Options, DateTime AsOf, IReadOnlyList<GratuityRowDto> Employees);

public sealed class GetGratuityBookQueryHandler : IRequestHandler<GetGratuityBookQuery, Result<GratuityBookDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetGratuityBookQueryHandler(IApplicationDbContext db, IDateTimeProvider clock) { _db = db; _clock = clock; }

    public async Task<Result<GratuityBookDto>> Handle(GetGratuityBookQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<GratuityBookDto>();

        // The scheme is read from the company settings on every request, and the book returns the
        // scheme it applied.
        var o = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Payroll.Gratuity;
        // Taking only the local date means entries dated today at midnight fall inside the
        // cut-off.
        var asOf = request.AsOf ?? _clock.LocalNow.Date;
        var rows = await GratuityBook.LoadAsync(_db, companyId, o, asOf, null, ct);
        return Result.Success(new GratuityBookDto(o, asOf, rows));
    }
}
