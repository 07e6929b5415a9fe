/*
 * Reads one employee's gratuity entries in the current company, skipping soft-deleted ones, and
 * turns them into ledger lines with a running balance. Entries are sorted by date and then by
 * creation time, so entries on the same date keep the order they were recorded in before the sum
 * is taken.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>One employee's gratuity lines, oldest first, with a running balance.</summary>
public sealed record GetGratuityLedgerQuery(Guid EmployeeId) : IRequest<Result<IReadOnlyList<GratuityLedgerLine>>>;

public sealed class GetGratuityLedgerQueryHandler
    : IRequestHandler<GetGratuityLedgerQuery, Result<IReadOnlyList<GratuityLedgerLine>>>
{
    private readonly IApplicationDbContext _db;

    public GetGratuityLedgerQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<GratuityLedgerLine>>> Handle(GetGratuityLedgerQuery request,
        CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<GratuityLedgerLine>>();

        var entries = await _db.GratuityEntries.AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.EmployeeId == request.EmployeeId && !g.IsDeleted)
            .OrderBy(g => g.Date).ThenBy(g => g.CreatedOn)
            .ToListAsync(ct);

        var balance = 0m;
        var lines = entries.Select(g =>
        {
            // The lambda adds to the captured balance, so the immediate ToList evaluates it
            // exactly once, in sorted order; e.g. amounts 100, 50 and -30 give balances 100, 150
            // and 120.
            balance += g.Amount;
            // A missing description falls back to the entry kind's name.
            return new GratuityLedgerLine(g.Id, g.Date, g.Kind,
                g.Description ?? g.Kind.ToString(), g.Amount, balance);
        }).ToList();
        return Result.Success<IReadOnlyList<GratuityLedgerLine>>(lines);
    }
}
