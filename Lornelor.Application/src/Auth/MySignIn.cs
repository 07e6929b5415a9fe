using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>The signed-in person's own sign-in: the root account their email hangs off.</summary>
public static class MySignIn
{
    /// <summary>
    /// The caller's root account (<see cref="EmailFamily.RootId"/>), read under no tenant because
    /// it may sit in another business. Null when nobody is signed in, or the account is gone.
    /// </summary>
    public static async Task<ApplicationUser?> RootAsync(IApplicationDbContext db, ICurrentUserService me, CancellationToken ct)
    {
        if (me.UserId is not { } myId)
            return null;

        using var anyGroup = CurrentCompanyAccessor.Push(null, null);
        var user = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == myId && !u.IsDeleted, ct);
        if (user is null)
            return null;

        var rootId = EmailFamily.RootId(user);
        if (rootId == user.Id)
            return user;

        return await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == rootId && !u.IsDeleted && u.MergedIntoId == null, ct);
    }
}
