using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>Which sign-in already uses an email.</summary>
public static class EmailHolder
{
  /// <summary>The sign-in, other than <paramref name="exceptUserId"/>, whose email key is this email; deleted and merged-away sign-ins don't count.</summary>
  public static async Task<Guid?> FindAsync(IApplicationDbContext db, string email, Guid exceptUserId, CancellationToken ct) =>
    await db.Users.IgnoreQueryFilters().AsNoTracking()
      .Where(u => u.EmailKey == email && u.Id != exceptUserId && !u.IsDeleted && u.MergedIntoId == null)
      .Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
}
