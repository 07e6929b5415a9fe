/*
 * Checks whether a person's new email or mobile would duplicate another user's contact within the
 * same client. It returns a user-facing message on a clash, or null otherwise. ClashAsync
 * normalises inputs with Email and Mobile and skips the query when neither differs from the
 * current value. It then compares every loaded contact after the same normalisation. Email is
 * checked before mobile, so only one clash is reported.
 */
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Account;

public static class PersonContacts {
    public static async Task<string?> ClashAsync(
        IApplicationDbContext db,
        Guid clientId,
        Guid? personId,
        string? email,
        string? mobile,
        string? currentEmail = null,
        string? currentMobile = null,
        CancellationToken ct = default) {

        string? newEmail = Email(email);
        string? newMobile = Mobile(mobile);
        // Blank input normalises to null and counts as unchanged, so clearing a field never
        // clashes. A change only in case or spacing is also unchanged.
        bool emailChanged = newEmail != null && newEmail != Email(currentEmail);
        bool mobileChanged = newMobile != null && newMobile != Mobile(currentMobile);

        if (!emailChanged && !mobileChanged) {
            return null;
        }

        // A null personId (a new person) compares against every matching user. Otherwise the
        // person's own row is excluded. Stored values are normalised in memory after loading.
        var existing = await db.Users.AsNoTracking()
            .Where(u => u.ClientId == clientId && u.MergedIntoId == null && !u.IsDeleted
                        && !u.IsLornelorSupport
                        && (personId == null || u.Id != personId))
            .Select(u => new { u.Username, u.Email, u.Mobile })
            .ToListAsync(ct);

        if (emailChanged) {
            var dup = existing.FirstOrDefault(o => Email(o.Email) == newEmail);
            if (dup != null) {
                return $"{email!.Trim()} is already the email of '{dup.Username}' in this group. Each person needs their own email.";
            }
        }

        if (mobileChanged) {
            var dup = existing.FirstOrDefault(o => Mobile(o.Mobile) == newMobile);
            if (dup != null) {
                return $"{mobile!.Trim()} is already the mobile number of '{dup.Username}' in this group. Each person needs their own number.";
            }
        }

        return null;
    }

    // Trim and lower-case an email so the same address compares equal however it was typed.
    public static string? Email(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();

    // Normalise a contact number: keep digits only, and strip a Pakistan
    // country prefix (0092… -> 92…, then 92… -> the local 0… form), so the same phone compares
    // equal however it was typed. Returns null when nothing usable remains.
    public static string? Mobile(string? mobile) {
        if (string.IsNullOrWhiteSpace(mobile)) {
            return null;
        }

        string digits = new(mobile.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) {
            return null;
        }

        if (digits.StartsWith("0092")) {
            digits = digits[2..];
        }

        // For example, "+92 300 1234567" gives 923001234567, which is 12 digits long and becomes
        // 03001234567.
        if (digits.StartsWith("92") && digits.Length == 12) {
            digits = "0" + digits[2..];
        }

        return digits;
    }
}
