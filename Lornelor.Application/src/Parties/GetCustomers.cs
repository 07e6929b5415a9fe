/*
 * Lists a company's non-deleted customers as party DTOs, ordered by name and optionally limited to
 * active ones. If any listed customer has a parent, two more queries run: one loads every
 * customer's name and one sums the outstanding balances of each parent's children. Each item is
 * then copied with its parent's name and, for a parent, its balance including its children.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Tüm müşterileri getirir. ActiveOnly true ise sadece aktif olanlar.
/// </summary>
public record GetCustomersQuery(bool ActiveOnly = false) : IRequest<Result<IReadOnlyList<PartyDto>>>;

public sealed class GetCustomersQueryHandler : IRequestHandler<GetCustomersQuery, Result<IReadOnlyList<PartyDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomersQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<PartyDto>>> Handle(GetCustomersQuery request, CancellationToken cancellationToken)
    {
        // With no company id in the tenant scope, the handler returns an empty list as a success,
        // not a failure.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Success<IReadOnlyList<PartyDto>>(Array.Empty<PartyDto>());

        var query = _context.Customers
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted);

        if (request.ActiveOnly)
            query = query.Where(c => c.IsActive);

        var items = await query
            .OrderBy(c => c.Name)
            .Select(c => new PartyDto(
                c.Id,
                c.Code,
                c.Name,
                c.Phone,
                c.Email,
                c.CreditLimit,
                c.OutstandingBalance,
                c.IsActive,
                c.PrintName,
                c.ParentCustomerId,
                null,
                null) { IsBlocked = c.IsBlocked })
            .ToListAsync(cancellationToken);

        // When no item has a parent, the extra queries are skipped, so ParentName and
        // BalanceWithSubCustomers keep the nulls set in the projection.
        if (!items.Any(i => i.ParentId.HasValue))
            return Result.Success<IReadOnlyList<PartyDto>>(items);

        // Names come from all non-deleted customers, active or not, so an active child can still
        // show an inactive parent's name.
        var names = await _context.Customers
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        // Children with balances 100 and 50 under parent A give 150, so if A's own balance is 200
        // its total becomes 350. Inactive children are counted too.
        var subs = await _context.Customers
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.ParentCustomerId != null)
            .GroupBy(c => c.ParentCustomerId!.Value)
            .Select(g => new { Key = g.Key, Balance = g.Sum(c => c.OutstandingBalance) })
            .ToDictionaryAsync(g => g.Key, g => g.Balance, cancellationToken);

        items = items.Select(c => c with
        {
            ParentName = c.ParentId.HasValue ? names.GetValueOrDefault(c.ParentId.Value) : null,
            BalanceWithSubCustomers = subs.TryGetValue(c.Id, out var sub) ? c.OutstandingBalance + sub : (decimal?)null
        }).ToList();

        return Result.Success<IReadOnlyList<PartyDto>>(items);
    }
}
