/*
 * Sets the status of one letter of credit. The handler checks the CanCreatePurchase permission,
 * then the company scope, and loads the LC only if it belongs to that company and is not deleted.
 * Each failed check returns a failure Result before anything is written.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// MANUAL LC lifecycle move (e.g. open → closed when settlement lands). Allowed from any status.
/// </summary>
public sealed record SetLcStatusCommand(Guid LcId, LcStatus Status) : IRequest<Result>;

public sealed class SetLcStatusCommandHandler : IRequestHandler<SetLcStatusCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetLcStatusCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetLcStatusCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "close LCs") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var lc = await _db.LettersOfCredit.FirstOrDefaultAsync(
            l => l.Id == request.LcId && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (lc is null) return Result.Failure("LC not found.");

        // Uses the user id as text, or the username when the id is null, so SetStatus and
        // SaveChangesAsync record the same actor.
        var actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        lc.SetStatus(request.Status, actor);
        await _db.SaveChangesAsync(actor, ct);
        return Result.Success();
    }
}
