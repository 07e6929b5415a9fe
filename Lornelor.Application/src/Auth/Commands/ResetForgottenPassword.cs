using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

public sealed class ResetForgottenPasswordCommandValidator : AbstractValidator<ResetForgottenPasswordCommand>
{
    public ResetForgottenPasswordCommandValidator()
    {
        RuleFor(x => x.Username)
            .NotEmpty().WithMessage("Type your email address.");
        // Only emptiness is checked here. The handler keeps just the digits, so "123 456" is
        // checked as 123456.
        RuleFor(x => x.Code)
            .NotEmpty().WithMessage("Type the 6-digit code from the email.");
        PasswordRules.LornelorPassword(RuleFor(x => x.NewPassword),"Choose a new password.");
    }
}

/// <summary>
/// Exchanges the emailed code for a new password. The account is found through
/// <see cref="PasswordReset"/>, and the password is saved under the account's own company.
/// </summary>
public sealed class ResetForgottenPasswordCommandHandler(
    IApplicationDbContext db, IPasswordHasher hasher, IAuditService audit)
    : IRequestHandler<ResetForgottenPasswordCommand, Result>
{
    private readonly IApplicationDbContext _db = db;
    private readonly IPasswordHasher _hasher = hasher;
    private readonly IAuditService _audit = audit;

    public async Task<Result> Handle(ResetForgottenPasswordCommand request, CancellationToken ct)
    {
        // This one reading is used by both the first check and the conditional update below.
        var now = DateTime.UtcNow;

        // The same no matter which it was wrong about: no account, no code, or a code already used.
        var user = await PasswordReset.FindAsync(_db, request.ShopCode, request.Username, ct);
        // The hash and expiry captured here tie the try count to this exact code. If a new code is
        // issued in between, the update below matches nothing.
        if (user is not { ResetCodeHash: { } hash, ResetCodeUntilUtc: { } codeUntil } || codeUntil <= now
            || user.ResetCodesUsedUp(now))
            return Result.Failure("That code isn't right, or it has run out. Ask for a new code.");

        // As with the request, the user isn't signed in, so the save and the audit run under the
        // account's own company.
        using (CurrentCompanyAccessor.Push(user.CompanyId))
        {
            // The try is counted on the account before the code is checked, so one code takes at
            // most ten guesses, however many requests arrive at once.
            if (await _db.Users.Where(u => u.Id == user.Id && u.ResetCodeHash == hash
                    && u.ResetCodeUntilUtc > now && u.ResetCodeTries < 10)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.ResetCodeTries, u => u.ResetCodeTries + 1), ct) == 0)
                return Result.Failure("That code isn't right, or it has run out. Ask for a new code.");

            // A wrong code: once the tries are used up, the code is dropped.
            if (!_hasher.VerifyPassword(hash, new string((request.Code ?? "").Where(char.IsDigit).ToArray())))
            {
                // The code is cleared only when the database count has reached ten. Earlier wrong
                // guesses leave the code usable.
                await _db.Users.Where(u => u.Id == user.Id && u.ResetCodeTries >= 10).ExecuteUpdateAsync(
                    s => s.SetProperty(u => u.ResetCodeHash, (string?)null), ct);
                return Result.Failure("That code isn't right, or it has run out. Ask for a new code.");
            }

            // This runs only after the try was counted and the code matched.
            user.ChangePassword(_hasher.HashPassword(request.NewPassword));
            // The fingerprint keys belonged with the old password, so they go with it.
            user.ClearFingerprintKeys();

            // The code has done its job and can't be used again.
            user.EndPasswordReset();

            // And a locked account opens again with its new password.
            user.Unlock();

            // One save stores the new password, the cleared keys, the ended reset and the unlock
            // together.
            await _db.SaveChangesAsync(ct);
            // Sessions are revoked only after the new password is saved, so whoever was signed in
            // with the old one can't renew past the reset.
            await RefreshTokenRevocation.RevokeAllForUserAsync(_db, user.Id, ct);
            await _audit.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Update,
                $"'{user.Username}' set a new password with an emailed code", null, null, ct);
        }

        return Result.Success();
    }
}
