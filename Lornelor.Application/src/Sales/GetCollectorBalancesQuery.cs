/*
 * Returns the amount owed by each active salesman or cashier in the caller's active company, as
 * both a decimal and a two-decimal display string. The handler first resolves the active company,
 * then sets the scope: holders of the CanManageCompany permission see every matching user, while
 * other callers see only their own row. Matching users are loaded in full-name order, and each
 * user's balance is then computed by its own calculator call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record GetCollectorBalancesQuery : IRequest<Result<IReadOnlyList<CollectorBalanceDto>>>;

public sealed record CollectorBalanceDto(
    Guid UserId,
    string FullName,
    string Username,
    UserRole Role,
    decimal AmountOwed,
    string AmountOwedDisplay);

public sealed class GetCollectorBalancesQueryHandler : IRequestHandler<GetCollectorBalancesQuery, Result<IReadOnlyList<CollectorBalanceDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetCollectorBalancesQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<CollectorBalanceDto>>> Handle(
        GetCollectorBalancesQuery request,
        CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null)
            return Result.Failure<IReadOnlyList<CollectorBalanceDto>>("No active company for this account. Please sign in again.");

        // Without the manage permission, the caller needs a user id and a role that
        // CollectorLiabilityHelper.IsFieldCollector accepts, or a failure result is returned
        // before any query runs.
        var canViewAll = _currentUser.HasPermission("CanManageCompany");
        var currentUserId = _currentUser.UserId;
        if (!canViewAll && currentUserId == null)
            return Result.Failure<IReadOnlyList<CollectorBalanceDto>>("Not authenticated.");
        if (!canViewAll && !CollectorLiabilityHelper.IsFieldCollector(_currentUser.CurrentRole))
            return Result.Failure<IReadOnlyList<CollectorBalanceDto>>("You cannot view collector balances.");

        var rolesQuery = _context.Users.AsNoTracking()
            .Where(u => u.CompanyId == company.Id &&
                        !u.IsDeleted &&
                        !u.IsLornelorSupport &&
                        u.IsActive &&
                        (u.Role == UserRole.Salesman || u.Role == UserRole.Cashier));

        if (!canViewAll)
            rolesQuery = rolesQuery.Where(u => u.Id == currentUserId!.Value);

        var workflowUsers = await rolesQuery
            .OrderBy(u => u.FullName)
            .ToListAsync(cancellationToken);

        var results = new List<CollectorBalanceDto>();
        foreach (var user in workflowUsers)
        {
            // Each user gets a separate awaited calculator call, so N collectors lead to N balance
            // queries after the user list has loaded.
            var amountOwed = await CollectorBalanceCalculator.GetAmountOwedAsync(_context, company.Id, user.Id, cancellationToken);
            results.Add(new CollectorBalanceDto(
                user.Id,
                user.FullName,
                user.Username,
                user.Role,
                amountOwed,
                amountOwed.ToString("N2")));
        }

        // When no user matches, the result is a success with an empty list, not a failure.
        return Result.Success<IReadOnlyList<CollectorBalanceDto>>(results);
    }
}
