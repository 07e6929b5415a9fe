using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.CostCentres;

/// <summary>The whole cost-centre list; when WithFigures is set, each row carries the current year's Income and Expenses so the page can show share-by-centre and the budget variance.</summary>
public record GetCostCentresQuery(bool ActiveOnly = false, bool WithFigures = false)
    : IRequest<Result<IReadOnlyList<CostCentreDto>>>;

public sealed class GetCostCentresQueryHandler
    : IRequestHandler<GetCostCentresQuery, Result<IReadOnlyList<CostCentreDto>>>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional: without a clock the system clock is used, so passing one fixes "today" for the
    /// year window.
    /// </summary>
    private readonly IDateTimeProvider? _clock;

    public GetCostCentresQueryHandler(IApplicationDbContext db, IDateTimeProvider? clock = null)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<IReadOnlyList<CostCentreDto>>> Handle(
        GetCostCentresQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<CostCentreDto>>();

        // ----- references -----
        // The parent's Name is resolved here rather than left for the page to join.
        var rows = (await _db.CostCentres
            .Where(c => c.CompanyId == companyId && (!request.ActiveOnly || c.IsActive))
            .OrderBy(c => c.Code)
            .ToListAsync(ct))
            .ToList();

        // Built from the loaded rows only, so with ActiveOnly an inactive parent is not found and
        // ParentName stays null while ParentId is kept.
        var names = rows.ToDictionary(c => c.Id, c => c.Name);

        // ----- the current year's Income and Expenses, per cost centre -----
        // Only fetched when WithFigures is asked; callers that only want the list
        // are spared the extra database round-trip.
        var figures = new Dictionary<Guid, (decimal Income, decimal Expenses)>();

        // With no rows there is nothing to total, so the query is skipped and an empty list comes
        // back.
        if (request.WithFigures && rows.Count > 0)
        {
            // The current year: a budget is an annual figure, so the variance is too.
            var today = (_clock ?? SystemDateTimeProvider.Instance).UtcNow.Date;
            // The window runs from 1 January to today by UTC date, so the year turns over at UTC
            // midnight. Comparing dates keeps entries dated any time today.
            var start = new DateTime(today.Year, 1, 1);

            var postedEntries = _db.JournalEntries
                .Where(e => e.CompanyId == companyId
                            && e.IsPosted
                            && !e.IsDeleted
                            && e.EntryDate >= start
                            && e.EntryDate < today.AddDays(1));

            // Income is credit-normal, Expenses are debit-normal. Anything else (Asset,
            // Liability, Equity) is a balance, not a period figure, and is left out.
            var totals = await _db.JournalEntryLines
                .Where(l => !l.IsDeleted && l.CostCentreId != null)
                .Join(postedEntries, l => l.JournalEntryId, e => e.Id, (l, e) => l)
                .Join(_db.ChartOfAccounts, l => l.AccountId, a => a.Id,
                    (l, a) => new { l.CostCentreId, Debit = l.DebitAmount, Credit = l.CreditAmount, a.AccountType })
                .GroupBy(x => x.CostCentreId!.Value)
                .Select(g => new
                {
                    CostCentreId = g.Key,
                    Income = g.Where(x => x.AccountType == AccountType.Income).Sum(x => x.Credit - x.Debit),
                    Expenses = g.Where(x => x.AccountType == AccountType.Expense).Sum(x => x.Debit - x.Credit)
                })
                .ToListAsync(ct);

            // A centre with no posted lines in the window gets no entry and reads as 0 below.
            // Income lines crediting 500 and debiting 200 give Income 300.
            foreach (var total in totals)
                figures[total.CostCentreId] = (total.Income, total.Expenses);
        }

        // ----- compose -----
        return Result.Ok<IReadOnlyList<CostCentreDto>>(rows
            .Select(c => new CostCentreDto(c.Id, c.Code, c.Name, c.IsActive)
            {
                Kind = c.Kind,
                ParentId = c.ParentId,
                ParentName = c.ParentId is Guid p && names.TryGetValue(p, out var pn) ? pn : null,
                Manager = c.Manager,
                Location = c.Location,
                Phone = c.Phone,
                Email = c.Email,
                StartDate = c.StartDate,
                EndDate = c.EndDate,
                AnnualBudget = c.AnnualBudget,
                Notes = c.Notes,
                Income = figures.TryGetValue(c.Id, out var f) ? f.Income : 0m,
                Expenses = figures.TryGetValue(c.Id, out f) ? f.Expenses : 0m
            })
            .ToList());
    }
}
