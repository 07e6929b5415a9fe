using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Auth;

/// <summary>Sends a 6-digit code to an email, to prove the sign-in is theirs (adding it or changing it). The code opens nothing.</summary>
public sealed record SendMyEmailCodeCommand(string Email) : IRequest<Result<string>>;

/// <summary>
/// The handler passes the normalized email on without a null check, so it relies on this rule
/// having run first.
/// </summary>
public sealed class SendMyEmailCodeCommandValidator : AbstractValidator<SendMyEmailCodeCommand>
{
  public SendMyEmailCodeCommandValidator() =>
    RuleFor(x => x.Email).Must(e => EmailAddresses.Normalize(e) != null).WithMessage("Type your email address, like name@example.com.");
}

public sealed class SendMyEmailCodeCommandHandler : IRequestHandler<SendMyEmailCodeCommand, Result<string>>
{
  private readonly IApplicationDbContext _db;
  private readonly ICurrentUserService _me;
  private readonly IPasswordHasher _hasher;
  private readonly ILornelorMailer _mailer;
  private readonly IAuditService _audit;
  /// <summary>
  /// Optional: the handler is also constructed without it and still sends codes by email.
  /// </summary>
  private readonly Common.Interfaces.ISupportCodeLocker? _locker;
  public SendMyEmailCodeCommandHandler(IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher, ILornelorMailer mailer, IAuditService audit,
    Common.Interfaces.ISupportCodeLocker? locker = null)
  { _db = db; _me = me; _hasher = hasher; _mailer = mailer; _audit = audit; _locker = locker; }

  public async Task<Result<string>> Handle(SendMyEmailCodeCommand request, CancellationToken ct)
  {
    if (_me.UserId is not { } id) return Result.Failure<string>("Sign in again.");
    var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == id && !u.IsDeleted, ct);
    // LORNELOR support sign-ins are refused here and at confirm, so they never get an email code.
    if (user == null || user.IsLornelorSupport) return Result.Failure<string>("This sign-in can't have an email.");
    // Normalized so it compares equal to the stored EmailKey and matches the form the confirm step
    // looks up.
    var email = EmailAddresses.Normalize(request.Email);
    // Same address => nothing to prove.
    if (user.EmailKey == email) return Result.Failure<string>("That email is already confirmed: you sign in with it.");
    // The confirm step would refuse this email on arrival: say it now, instead of making them re-type everything.
    if (await ConfirmMyEmailCommandHandler.ClashInGroupAsync(_db, user, email, ct) is { } clash) return Result.Failure<string>(clash);
    var sent = await EmailCodes.SendAsync(_db, _hasher, _mailer, EmailCodePurpose.Verify, email, user.Id, user.FullName, ct, _locker);
    // Logged whether or not the email went out, with the reason when it didn't.
    await _audit.LogAsync("Auth", "ApplicationUser", user.Id, AuditAction.Updated,
      sent.Problem != null ? $"Email confirmation code for '{user.Username}' not sent: {sent.Problem}"
      : sent.WithSupport ? $"Email confirmation code for '{user.Username}' not emailed: kept for LORNELOR support"
      : $"Email confirmation code sent for '{user.Username}'", ct: ct);
    // The success text depends on how the code was delivered, for example when it was kept for
    // LORNELOR support.
    return sent.Problem == null ? Result.Success(EmailCodes.SentMessage(email, sent)) : Result.Failure<string>(sent.Problem);
  }
}
