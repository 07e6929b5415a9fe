/*
 * Handles requests to email a sign-in code. The validator refuses any address that
 * EmailAddresses.Normalize maps to null. The handler normalizes the address, tidies the greeting
 * name, and passes both to EmailCodes.SendAsync with the SignUp purpose. The send result becomes
 * either a success message or a failure carrying its problem.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Emails a code that lets the address sign in — new and returning members alike.
/// </summary>
public sealed record SendSignUpCodeCommand(string Email, string? Name = null)
    : IRequest<Result<string>>;

public sealed class SendSignUpCodeCommandValidator : AbstractValidator<SendSignUpCodeCommand>
{
    public SendSignUpCodeCommandValidator()
    {
        RuleFor(x => x.Email)
            .Must(e => EmailAddresses.Normalize(e) is not null)
            .WithMessage("Type your email address, like sam@example.com.");
    }
}

public sealed class SendSignUpCodeCommandHandler(
    IApplicationDbContext db,
    IPasswordHasher hasher,
    ILornelorMailer mailer,
    ISupportCodeLocker? locker = null)
    : IRequestHandler<SendSignUpCodeCommand, Result<string>>
{
    public async Task<Result<string>> Handle(
        SendSignUpCodeCommand request, CancellationToken ct)
    {
        // The null-forgiving operator rests on the validator's rule that this email normalizes to
        // a non-null value.
        var email = EmailAddresses.Normalize(request.Email)!;
        // A blank or missing name greets as "there". Any other name is trimmed and cut to 60
        // characters, so a 75-character name keeps its first 60.
        var name = string.IsNullOrWhiteSpace(request.Name) ? "there" : request.Name.Trim();
        if (name.Length > 60) name = name[..60];

        var sent = await EmailCodes.SendAsync(db, hasher, mailer,
            EmailCodePurpose.SignUp, email, name: name, ct: ct, locker: locker);
        // A null Problem counts as sent. SentMessage then builds the reply from the address and
        // the send result.
        return sent.Problem is null
            ? Result.Success<string>(EmailCodes.SentMessage(email, sent))
            : Result.Failure<string>(sent.Problem);
    }
}
