/*
 * Builds a per-vehicle cost and sales report for the current user's company. Handle first checks
 * the report permission and the tenant, and returns a failure before any query if either check
 * fails. It then loads the company's vehicles and nets posted expense journal lines per vehicle
 * cost centre. It also reads the vehicles' loads in the period and parses their stored invoices.
 * All lookups are joined in memory into one row per vehicle, in vehicle-number order.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Cost per vehicle for a period (<paramref name="From"/> .. <paramref name="To"/>,
/// inclusive): the posted expense journal lines on the vehicle's cost centre,
/// plus the number of the vehicle's loads dated in the period and the count
/// and total amount of their invoices that were not left undelivered.
/// </summary>
public sealed record GetVehicleCostsQuery(DateTime From, DateTime To)
    : IRequest<Result<IReadOnlyList<VehicleCostRowDto>>>;

public sealed class GetVehicleCostsQueryHandler
    : IRequestHandler<GetVehicleCostsQuery, Result<IReadOnlyList<VehicleCostRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    public GetVehicleCostsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    { _db = db; _currentUser = currentUser; }

    public async Task<Result<IReadOnlyList<VehicleCostRowDto>>> Handle(
        GetVehicleCostsQuery request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanViewReports", "see this report");
        if (denied is not null) return Result.Failure<IReadOnlyList<VehicleCostRowDto>>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<VehicleCostRowDto>>();

        var from = request.From.Date;
        // The upper bound is midnight after the To day, and the queries below compare with "<", so
        // every entry time on the last day counts; From is cut to midnight the same way.
        var to = request.To.Date.AddDays(1);

        var vehicles = await _db.Vehicles.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted)
            .OrderBy(v => v.Number)
            .ToListAsync(ct);

        // Vehicles without a cost centre are left out; two vehicles sharing a centre both get that
        // centre's whole total.
        var centreIds = vehicles.Where(v => v.CostCentreId.HasValue)
            .Select(v => v.CostCentreId!.Value).ToList();

        // Not materialised, so the Contains below becomes a subquery inside the journal-line SQL.
        var expenseAccounts = _db.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && a.AccountType == AccountType.Expense)
            .Select(a => a.Id);

        // Each centre's amount is debit minus credit, so credits lower it and a total can go
        // negative; centres with no matching lines get no dictionary key.
        var costs = await (from l in _db.JournalEntryLines.AsNoTracking()
                           join j in _db.JournalEntries.AsNoTracking() on l.JournalEntryId equals j.Id
                           where j.CompanyId == companyId && !j.IsDeleted && j.IsPosted
                              && j.EntryDate >= @from && j.EntryDate < to
                              && l.CostCentreId != null
                              && centreIds.Contains(l.CostCentreId.Value)
                              && expenseAccounts.Contains(l.AccountId)
                           group l by l.CostCentreId into g
                           select new { g.Key,
                                        Amount = g.Sum(x => x.DebitAmount - x.CreditAmount) })
            .ToDictionaryAsync(g => g.Key!.Value, g => g.Amount, ct);

        var centres = await _db.CostCentres.AsNoTracking()
            .Where(c => centreIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Sales side: the non-deleted loads of each vehicle dated in the period,
        // with their stored invoices.
        var loads = await _db.LoadSheets.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted
                     && l.Status != LoadSheetStatus.Deleted && l.VehicleId != null
                     && l.Date >= from && l.Date < to)
            .Select(l => new { l.VehicleId, l.InvoicesJson })
            .ToListAsync(ct);

        var rows = vehicles.Select(v =>
        {
            // Every load counts, including one whose stored invoice list is empty.
            var myLoads = loads.Where(l => l.VehicleId == v.Id).Select(l => LoadStore.Invoices(l.InvoicesJson)).ToList();
            // Only invoices marked NotDelivered are dropped from the count and the amount; every
            // other delivery status stays.
            var invoices = myLoads.SelectMany(x => x).Where(i => i.Delivery != DeliveryStatus.NotDelivered).ToList();
            // With no cost centre the row has a null centre name and zero cost; a centre with no
            // lines also falls back to zero via GetValueOrDefault.
            return new VehicleCostRowDto(
                v.Id,
                v.Name is null ? v.Number : $"{v.Number} · {v.Name}",
                v.CostCentreId is { } cc ? centres.GetValueOrDefault(cc) : null,
                v.CostCentreId is { } c2 ? costs.GetValueOrDefault(c2) : 0m,
                myLoads.Count,
                invoices.Count,
                invoices.Sum(i => i.Amount));
        }).ToList();

        return Result.Success<IReadOnlyList<VehicleCostRowDto>>(rows);
    }
}
