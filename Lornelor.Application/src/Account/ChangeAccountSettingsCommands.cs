using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Account;

public sealed record SetAccountPersonActiveCommand(Guid Id, bool IsActive)
    : IRequest<Result>;

public sealed record SetAccountOwnerCommand(Guid Id, bool IsOwner) : IRequest<Result>;

// "Atstatyti slaptažodį"
public sealed record ResetAccountPersonPasswordCommand(Guid Id, string NewPassword)
    : IRequest<Result>;

public sealed class ResetAccountPersonPasswordCommandValidator : AbstractValidator<ResetAccountPersonPasswordCommand>
{
    public ResetAccountPersonPasswordCommandValidator()
    {
        RuleFor(x => x.NewPassword).LornelorPassword("Password is required.");
    }
}

// ── shared account-manager authorisation ──
//
// People on the account are changed by the owner, or by someone who
// administers or manages businesses on it — and only where they may give
// every role the person holds there. The owner edits them all; a manager with
// no businesses on the account gets nothing.

internal sealed class AccountManager
{
    public required Guid ClientId { get; init; }
    public required Guid UserId { get; init; }
    public required bool IsOwner { get; init; }
    public required IReadOnlyDictionary<Guid, UserRole> Manages { get; init; }   // my businesses on this account → my role there

    public bool CanGive(Guid businessId, UserRole role) =>
        IsOwner || (Manages.TryGetValue(businessId, out var mine) && Allowed(mine, role));

    // An administrator may give any role below their own; a manager only those below manager.
    private static bool Allowed(UserRole mine, UserRole role) => mine switch
    {
        UserRole.Administrator => role is UserRole.Manager or UserRole.Viewer or UserRole.Staff or UserRole.Cashier,
        UserRole.Manager       => role is UserRole.Viewer or UserRole.Staff or UserRole.Cashier,
        _                      => false,
    };

    // My rights over a person, judged against the businesses they hold.
    public bool CanChange(ApplicationUser person, IEnumerable<BusinessAccess> access)
    {
        if (IsOwner) return true;
        if (!person.IsOwner && person.Id != UserId)
            return access.Where(a => a.IsActive && !a.IsDeleted).All(a => CanGive(a.BusinessId, a.Role));
        return false;
    }

    // Who the caller is and which businesses they may administer on this account.
    public static async Task<Result<AccountManager>> ForAsync(
        IApplicationDbContext db, ICurrentUserService me, CancellationToken ct)
    {
        if (CurrentCompanyAccessor.ClientId is not { } clientId || me.UserId is not { } userId)
            return Result.Failure<AccountManager>("This business isn't in a group yet.");

        if (me.IsOwner)
            return Result.Success(new AccountManager
            {
                ClientId = clientId, UserId = userId, IsOwner = true,
                Manages  = new Dictionary<Guid, UserRole>(),
            });

        if (!me.HasPermission("CanManageUsers"))
            return Result.Failure<AccountManager>("You don't have permission to manage people.");

        // My businesses on this account — the group the caller sits under.
        var manages = await db.BusinessAccess.AsNoTracking()
            .Where(a => a.UserId == userId && a.ClientId == clientId &&
                        a.IsActive && !a.IsDeleted &&
                        (a.Role == UserRole.Administrator || a.Role == UserRole.Manager))
            .ToDictionaryAsync(a => a.BusinessId, a => a.Role, ct);

        // Anyone with active access to the current business manages it too.
        if (CurrentCompanyAccessor.CompanyId is { } here && !manages.ContainsKey(here) &&
            await db.BusinessAccess.AsNoTracking()
                .AnyAsync(a => a.UserId == userId && a.BusinessId == here &&
                               a.IsActive && !a.IsDeleted, ct))
            manages[here] = UserRole.Manager;

        if (manages.Count == 0)
            return Result.Failure<AccountManager>("You don't have permission to manage people.");

        return Result.Success(new AccountManager
            { ClientId = clientId, UserId = userId, IsOwner = false, Manages = manages });
    }
}

// ── "pas mane" — koks prisijungimas į ką ──

public sealed record GetMyBusinessesQuery : IRequest<Result<IReadOnlyList<BusinessOption>>>;

public sealed class GetMyBusinessesQueryHandler(
    IApplicationDbContext db, ICurrentUserService me)
    : IRequestHandler<GetMyBusinessesQuery, Result<IReadOnlyList<BusinessOption>>>
{
    public async Task<Result<IReadOnlyList<BusinessOption>>> Handle(
        GetMyBusinessesQuery request, CancellationToken ct)
    {
        if (me.UserId is not { } userId ||
            await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct) is not { } user)
            return Result.Failure<IReadOnlyList<BusinessOption>>("Please sign in again.");

        // The businesses are filtered to the current group; the filter is
        // lifted for this one query so every business the person can reach
        // comes back.
        using var anyGroup = CurrentCompanyAccessor.Push(null, null);

        // Each one comes paired with the person it belongs to; only the
        // business is returned.
        var businesses = await EmailFamily.BusinessesAsync(db, user, ct);
        return Result.Success<IReadOnlyList<BusinessOption>>(
            [.. businesses.Select(f => f.Item1)]);
    }
}
