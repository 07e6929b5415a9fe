using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Auth;

public static class Usernames
{
  /// <summary>The sentence when someone who signs in by email arrives without one.</summary>
  public const string EmailNeededMessage = "Type the person's email address: they sign in with it.";
  /// <summary>A username for someone who signs in BY EMAIL: from the part BEFORE the email's @.</summary>
  public static async Task<string> FromEmailAsync(IApplicationDbContext db, Guid? clientId, Guid companyId, string? email, CancellationToken ct)
  {
    // A null email gives an empty stem, which the next lines turn into "user".
    var raw = (email ?? "").Split('@')[0].ToLowerInvariant();
    var stem = new string(raw.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
    // Stems shorter than 3 characters get "user" appended: "jo" becomes "jouser".
    if (stem.Length < 3) stem = (stem + "user").Length >= 3 ? stem + "user" : "user";
    if (stem.Length > 40) stem = stem[..40];
    if (stem == "lornelor-support") stem += "1";
    // Usernames already taken in the group that start with the stem: a free one gets a number appended.
    var taken = await db.Users.AsNoTracking()
      .Where(u => !u.IsDeleted && u.Username.StartsWith(stem)
        && (clientId != null ? u.ClientId == clientId && u.MergedIntoId == null : u.CompanyId == companyId))
      .Select(u => u.Username).ToListAsync(ct);
    if (!taken.Contains(stem)) return stem;
    // Numbering starts at 2: with "anna" and "anna2" taken, this returns "anna3".
    for (var i = 2; ; i++) if (!taken.Contains(stem + i)) return stem + i;
  }
}
