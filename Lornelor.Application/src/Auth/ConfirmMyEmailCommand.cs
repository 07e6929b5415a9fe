/*
 * Confirms a signed-in person's email by checking a code. It then either makes that email their
 * own sign-in email or links their sign-in to another sign-in that already holds it. The validator
 * requires an address that normalises and a non-empty code. Handle loads the current live user,
 * refuses support sign-ins, checks the Verify code against the normalised email and the user's id,
 * and then hands off to ProveAsync. ProveAsync refuses an email held by another sign-in in the
 * same group, chooses between claiming and linking, saves, and then writes an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using FluentValidation;

namespace Lornelor.Application.Features.Auth;

/// <summary>Confirms the code sent for an email.</summary>
public sealed record ConfirmMyEmailCommand(string? Email, string Code) : IRequest<Result<string>>;

public sealed class ConfirmMyEmailCommandValidator : AbstractValidator<ConfirmMyEmailCommand>
{
  public ConfirmMyEmailCommandValidator()
  {
    // Uses the same EmailAddresses.Normalize that Handle applies, so the address accepted here is
    // the one the code is checked against.
    RuleFor(x => x.Email).Must(e => EmailAddresses.Normalize(e) != null).WithMessage("Type your email address, like name@example.com.");
    RuleFor(x => x.Code).NotEmpty().WithMessage("Type the 6-digit code from the email.");
  }
}

public sealed class ConfirmMyEmailCommandHandler : IRequestHandler<ConfirmMyEmailCommand, Result<string>>
{
  private readonly IApplicationDbContext _db;
  private readonly ICurrentUserService _me;
  private readonly IPasswordHasher _hasher;
  private readonly IAuditService _audit;
  public const string ConfirmedMessage = "Your email is confirmed. From now on, sign in with it and your password.";
  /// <summary>
  /// Shown when the email belongs to a sign-in elsewhere: from then on the person uses that
  /// sign-in's password, not this one's.
  /// </summary>
  public const string LinkedMessage = "Your email is confirmed. You already sign in to LORNELOR with it for another business: from now on, sign in with that email and that sign-in's password, and you can open this business too.";
  public ConfirmMyEmailCommandHandler(IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher, IAuditService audit)
  { _db = db; _me = me; _hasher = hasher; _audit = audit; }

  public async Task<Result<string>> Handle(ConfirmMyEmailCommand request, CancellationToken ct)
  {
    // A request with no current user id fails at once, before any database read.
    if (_me.UserId is not { } id) return Result.Failure<string>("Sign in again.");
    var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == id && !u.IsDeleted, ct);
    // A missing or deleted user and a support sign-in get the same refusal.
    if (user == null || user.IsLornelorSupport) return Result.Failure<string>("This sign-in can't have an email.");
    var email = EmailAddresses.Normalize(request.Email);
    // Passes the Verify purpose, the normalised email and this user's id to EmailCodes.CheckAsync.
    // A wrong code and an expired code both get one message.
    if (!await EmailCodes.CheckAsync(_db, _hasher, EmailCodePurpose.Verify, email, user.Id, request.Code, ct))
      return Result.Failure<string>("That code isn't right, or it has run out. Ask for a new code.");
    return await ProveAsync(_db, _audit, user, email, ct);
  }

  /// <summary>A sign-in PROVES an email. Claims it when nobody else has it; links to the sign-in that's there otherwise.</summary>
  internal static async Task<Result<string>> ProveAsync(IApplicationDbContext db, IAuditService audit, ApplicationUser user, string email, CancellationToken ct)
  {
    // The same group may not hand one email to two of its own sign-ins.
    if (await ClashInGroupAsync(db, user, email, ct) is { } clash) return Result.Failure<string>(clash);
    var now = DateTime.UtcNow;
    // Looks across all groups, because EmailHolder ignores query filters, for another live,
    // non-merged sign-in whose email key equals this email.
    var holder = await EmailHolder.FindAsync(db, email, user.Id, ct);
    string message;
    if (holder is null)
    {
      // No holder was found, so the email becomes this sign-in's own.
      user.VerifyEmail(email, now);
      message = ConfirmedMessage;
    }
    else
    {
      // A sign-in that others are already linked to can't itself be linked elsewhere.
      var transitive = await db.Users.AnyAsync(u => u.LinkedToId == user.Id && !u.IsDeleted, ct);
      // Linking is refused when other live sign-ins already link to this one, so a sign-in that is
      // a link target is never itself linked to another.
      if (transitive) return Result.Failure<string>("That email already signs in to another LORNELOR sign-in. Use a different email, or contact LORNELOR support.");
      // The sign-in is linked to the holder's id and keeps the email.
      user.LinkTo(holder.Value, email, now);
      message = LinkedMessage;
    }
    // A DbUpdateException on save is reported as the email having just been taken, and the method
    // returns before the audit entry is written.
    try { await db.SaveChangesAsync(ct); }
    catch (DbUpdateException) { return Result.Failure<string>("That email was just confirmed for another sign-in. Try again."); }
    // The audit text records whether the email was claimed or linked, based on whether a holder
    // was found.
    await audit.LogAsync("Auth", "ApplicationUser", user.Id, AuditAction.Updated,
      holder is null ? $"'{user.Username}' confirmed their email: they sign in with it" : $"'{user.Username}' confirmed their email: linked to their sign-in in another group", ct: ct);
    return Result.Success(message);
  }

  /// <summary>One email = one sign-in per group (client, or the agency's own). Returns the message naming the sign-in that already has it, or null.</summary>
  internal static async Task<string?> ClashInGroupAsync(IApplicationDbContext db, ApplicationUser user, string email, CancellationToken ct) =>
    await db.Users.AsNoTracking()
      // A merged-away sign-in no longer signs in.
      .Where(u => u.Id != user.Id && !u.IsDeleted && u.MergedIntoId == null && !u.IsLornelorSupport
        && (u.EmailKey == email || (u.LinkedToId != null && u.Email == email))
        && (user.ClientId != null ? u.ClientId == user.ClientId : u.ClientId == null && u.CompanyId == user.CompanyId))
      .Select(u => (string?)u.FullName).FirstOrDefaultAsync(ct) is { } holder
      ? $"{email} is already the email of {holder} in this business. Each person needs their own email." : null;
}
