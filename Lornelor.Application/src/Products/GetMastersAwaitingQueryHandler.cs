/*
 * Builds the tenant's approval queue from products and chart-of-accounts entries that are awaiting
 * approval, active and not deleted, merged into one list ordered by entry time. Callers who are
 * not tenant admins, or who have no company in scope, get an empty success. Creator ids are turned
 * into usernames with a single batched user query.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Models;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Items and accounts entered but not yet approved, for the caller's tenant — the
/// maker–checker queue. Read-only.
/// </summary>
public sealed class GetMastersAwaitingQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    : IRequestHandler<GetMastersAwaitingQuery, Result<IReadOnlyList<MasterAwaitingDto>>>
{
    public async Task<Result<IReadOnlyList<MasterAwaitingDto>>> Handle(
        GetMastersAwaitingQuery request, CancellationToken ct)
    {
        // Both checks run before any database query.
        if (!MasterApprovals.Approves(user.CurrentRole) || !TenantScope.TryGetCompanyId(out var companyId))
            return Result.Success<IReadOnlyList<MasterAwaitingDto>>([]);

        var items = await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.AwaitingApproval && p.IsActive && !p.IsDeleted)
            .Select(p => new { p.Id, p.Code, p.Name, p.CreatedBy, p.CreatedOn })
            .ToListAsync(ct);

        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.AwaitingApproval && a.IsActive && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.CreatedBy, a.CreatedOn })
            .ToListAsync(ct);

        // CreatedBy holds the user id; show the username without re-querying per row.
        var ids = items.Concat(accounts).Select(a => Guid.TryParse(a.CreatedBy, out var g) ? g : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToList();
        // When no CreatedBy value parses as a Guid, the user query is skipped; otherwise keys are
        // each id's string form, matched against the raw CreatedBy text.
        var names = ids.Count == 0
            ? new Dictionary<string, string>()
            : await db.Users.AsNoTracking().Where(u => ids.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id.ToString(), u => u.Username, ct);

        // A CreatedBy with no matching user falls back to its raw value. OrderBy is stable, so on
        // equal EnteredOn items stay ahead of accounts.
        IReadOnlyList<MasterAwaitingDto> result = items
            .Select(i => new MasterAwaitingDto(
                MasterKind.Item, i.Id, i.Code, i.Name,
                names.GetValueOrDefault(i.CreatedBy, i.CreatedBy), i.CreatedOn))
            .Concat(accounts.Select(a => new MasterAwaitingDto(
                MasterKind.Account, a.Id, a.Code, a.Name,
                names.GetValueOrDefault(a.CreatedBy, a.CreatedBy), a.CreatedOn)))
            .OrderBy(r => r.EnteredOn)
            .ToList();

        return Result.Success(result);
    }
}
