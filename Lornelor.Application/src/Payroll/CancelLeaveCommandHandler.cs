using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Removes a leave entry (pulls the row out of its month) — so a mistake, a cancelled leave
/// or a wrong employee/date doesn't leave phantom days behind. Soft-deletes, so it stays in the audit trail;
/// deny-by-default if leave is already paid out in a final settlement.</summary>
public sealed record CancelLeaveCommand(Guid EntryId) : IRequest<Result>;

public sealed class CancelLeaveCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<CancelLeaveCommand, Result>
{
    public async Task<Result> Handle(CancelLeaveCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanManageCompany", "record leave") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Scoped to the tenant and to live rows, so another company's id or an already-cancelled
        // entry both come back as not found, and a second cancel fails instead of restamping.
        var entry = await db.LeaveEntries
            .FirstOrDefaultAsync(l => l.Id == request.EntryId && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (entry is null) return Result.Failure("Leave entry not found.");
        // Settled entries are refused before any field is touched, so nothing is saved for them.
        if (entry.FinalSettlementId is not null)
            return Result.Failure("These days were paid out in a final settlement; cancel the settlement to undo them.");

        // The audit stamp prefers the user id and falls back to the username.
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        entry.IsDeleted = true;
        entry.ModifiedOn = DateTime.UtcNow;
        entry.ModifiedBy = user;
        await db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
