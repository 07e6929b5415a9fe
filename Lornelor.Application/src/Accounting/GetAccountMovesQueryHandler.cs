/*
 * Rebuilds the history of account moves from the audit log, where each move is recorded as a
 * ChartOfAccount update whose description begins with "Moved". The handler checks the company,
 * then the role, then reads and projects those rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Products;

namespace Lornelor.Application.Features.Accounting;

// Lists the recorded transfers; administrator and manager only, company-scoped.
public sealed class GetAccountMovesQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    : IRequestHandler<GetAccountMovesQuery, Result<IReadOnlyList<AccountMoveDto>>>
{
    public async Task<Result<IReadOnlyList<AccountMoveDto>>> Handle(GetAccountMovesQuery request, CancellationToken ct)
    {
        // The company check runs first, so a request with no company fails before the role is
        // looked at.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<AccountMoveDto>>();
        if (!MasterApprovals.Approves(user.CurrentRole))
            return Result.Failure<IReadOnlyList<AccountMoveDto>>("Only an administrator or manager can see the changes of account.");

        // Moves that shifted nothing still log "Moved 0 entries" and are dropped here; rows come
        // newest first, and a Limit of 0 reads 1 row while 900 reads 500.
        var moves = await db.AuditLogs.AsNoTracking()
            .Where(a => a.CompanyId == companyId
                        && a.Module == "Accounting"
                        && a.EntityName == "ChartOfAccount"
                        && a.Description.StartsWith("Moved ")
                        && !a.Description.StartsWith("Moved 0 entries"))
            .OrderByDescending(a => a.OccurredOn)
            .Take(Math.Clamp(request.Limit, 1, 500))
            .Select(a => new AccountMoveDto(a.OccurredOn, a.Username, a.Description))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<AccountMoveDto>>(moves);
    }
}
