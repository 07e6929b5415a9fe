using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Sending mail, such as a password-reset code.
/// </summary>
public interface ILornelorMailer
{
    /// <summary>
    /// True only when sending mail is set up.
    /// </summary>
    bool IsSetUp { get; }

    /// <returns>null when the mail went out, otherwise the reason it did not.</returns>
    Task<string?> SendAsync(string to, string subject, string body, CancellationToken ct);

    /// <summary>
    /// Send a prepared email's subject and text.
    /// </summary>
    public Task<string?> SendAsync(string to, LornelorEmail email, CancellationToken ct)
        => SendAsync(to, email.Subject, email.Text, ct);
}

/// <summary>
/// Request a password-reset code, anonymously: on a locked screen nobody is logged in.
///
/// ALWAYS returns the same answer, whether or not the login exists, whether or not the
/// account has an email address. Answering differently is how the screen would read out
/// who is on the books.
/// </summary>
public sealed record RequestPasswordResetCommand(string ShopCode, string Username)
    : IRequest<Result<string>>;

public sealed class RequestPasswordResetCommandValidator
    : AbstractValidator<RequestPasswordResetCommand>
{
    public RequestPasswordResetCommandValidator()
    {
        // Only Username is required. An empty ShopCode is allowed, and with an email address it
        // makes the lookup run across every company.
        RuleFor(x => x.Username).NotEmpty().WithMessage("Type your email address.");
    }
}

/// <summary>Find the account, the same two ways the sign-in does.</summary>
public static class PasswordReset
{
    /// <summary>
    /// The "15 minutes" in SentMessage is written out by hand and must change together with this
    /// value.
    /// </summary>
    public const int CodeMinutes = 15;

    /// <summary>What the page shows next, whatever happened.</summary>
    public const string SentMessage =
        "If that account has an email address, we've sent a 6-digit code to it. "
        + "It works for 15 minutes. No email? Ask your shop's administrator, or LORNELOR support, "
        + "to set a new password for you.";

    public const string NoEmailServerMessage =
        "Resetting a password by email isn't available yet. Ask your shop's administrator, "
        + "or LORNELOR support, to set a new password for you.";

    public const string WrongCodeMessage =
        "That code isn't right, or it has run out. Ask for a new code.";

    /// <summary>
    /// Find the one account this login is for. Null when there is none OR when the answer
    /// is not exactly one.
    /// </summary>
    internal static async Task<ApplicationUser> FindAsync(
        IApplicationDbContext db, string shopCode, string username, CancellationToken ct)
    {
        // Null counts as empty. The name is lowercased because CreateUserCommandHandler stores
        // usernames lowercased.
        var name = (username ?? "").Trim().ToLowerInvariant();

        // The support login is never resettable here. The queries below also exclude
        // IsLornelorSupport.
        if (name.Length == 0 || name == "lornelor-support")
        {
            return null;
        }

        // An email address with no shop code: one account across every company,
        // so we look across every one.
        if (string.IsNullOrWhiteSpace(shopCode) && EmailAddresses.LooksLikeEmail(name))
        {
            var normdEmail = EmailAddresses.Normalize(name);
            // Normalize can still reject a name that LooksLikeEmail accepted. That case is
            // answered as "no account".
            if (normdEmail == null) return null;

            // IgnoreQueryFilters lifts the global filters, so deleted and merged accounts are
            // excluded by hand in the predicate.
            return await db.Users.IgnoreQueryFilters()
                .FirstOrDefaultAsync(
                    u => u.EmailKey == normdEmail && !u.IsDeleted && u.MergedIntoId == null
                        && !u.IsLornelorSupport,
                    ct);
        }

        Guid? shopId = null;

        if (!string.IsNullOrWhiteSpace(shopCode))
        {
            var code = ShopCodes.Normalize(shopCode);

            shopId = await db.Companies.AsNoTracking()
                .Where(c => c.Code == code && !c.IsDeleted)
                .Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync(ct);

            // An unknown or deleted shop code ends the search instead of falling back to every
            // company.
            if (shopId is null) return null;
        }

        // Take(2) is enough to tell one match from several. For example, "anna" with no shop code,
        // used in two companies, returns null rather than picking one of them.
        var matches = await db.Users.IgnoreQueryFilters()
            .Where(u => u.Username == name && !u.IsDeleted && u.MergedIntoId == null && !u.IsLornelorSupport
                        && (shopId == null || u.CompanyId == shopId))
            .Take(2)
            .ToListAsync(ct);

        return matches.Count == 1 ? matches[0] : null;
    }
}
