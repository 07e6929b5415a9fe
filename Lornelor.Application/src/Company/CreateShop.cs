using System.Text.RegularExpressions;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Auth;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Logging;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// Normalises a Pakistani mobile number to the one format we store and match on:
/// 0300-1234567 (11 digits). People enter it `0300 1234567`, `+92 300 1234567` or
/// `923001234567`; those all mean the same number. Returns null when it isn't one.
/// </summary>
public static class PakistanMobile
{
    public static string? Normalize(string? number)
    {
        // Null reads as empty, so it gives no digits and returns null.
        var digits = new string((number ?? "").Where(char.IsDigit).ToArray());
        // Country-code form: "+92 300 1234567" gives 923001234567 (12 digits), which becomes
        // 03001234567.
        if (digits.StartsWith("92") && digits.Length == 12) digits = "0" + digits[2..];
        // Only 11 digits starting 03 pass. A 10-digit number, or one starting 04, returns null.
        return digits.Length == 11 && digits.StartsWith("03") ? digits : null;
    }
}

public sealed record CreateShopCommand(
    string? LicenseKey,
    string ShopName,
    string OwnerName,
    string Username,
    string Password,
    string? Mobile = null,
    CompanyIndustry Industry = CompanyIndustry.Other,
    // The address the owner signs in with.
    string? Email = null,
    string? AcceptedTerms = null,
    string? EmailCode = null
) : IRequest<Result<CreateShopResult>>
{
    /// <summary>Days a key-less signup runs for before it asks the shop to buy.</summary>
    public const int TrialDays = 14;
}

public sealed record CreateShopResult(
    Guid CompanyId,
    string ShopCode,
    string Username,
    // Only on a free trial: the date it runs out.
    DateTime? TrialEndsOn = null);

/// <summary>
/// A blank licence key means a trial, and then the email becomes required.
/// </summary>
public sealed class CreateShopCommandValidator : AbstractValidator<CreateShopCommand>
{
    public CreateShopCommandValidator()
    {
        // A key that isn't an LORNELOR licence key is refused; an empty one starts a trial.
        RuleFor(x => x.LicenseKey)
            .Must(k => string.IsNullOrWhiteSpace(k) || LicenseKeys.Normalize(k).Length > 0)
            .WithMessage("That isn't an LORNELOR license key (LORNELOR-XXXX-XXXX-XXXX-XXXX). Leave it empty for a free trial.");
        // The email is what the owner signs in with. Required only where there is no key.
        RuleFor(x => x.Email)
            .NotEmpty()
            .When(x => string.IsNullOrWhiteSpace(x.LicenseKey))
            .WithMessage("Enter your email address: you sign in with it.");
        // The address's shape is checked only when one is given. An empty one is left to the rule
        // above.
        RuleFor(x => x.Email)
            .Must(e => EmailAddresses.Normalize(e) is not null)
            .When(x => !string.IsNullOrWhiteSpace(x.Email))
            .WithMessage("That email address doesn't look right.")
            .MaximumLength(200);
        // A username is required only when no email is given, so its message asks for the email.
        RuleFor(x => x.Username)
            .NotEmpty()
                .WithMessage("Enter your email address: you sign in with it.")
                .When(x => string.IsNullOrWhiteSpace(x.Email));
        // A mobile number, when given, must be a real one.
        RuleFor(x => x.Mobile)
            .Must(m => PakistanMobile.Normalize(m) is not null)
                .WithMessage("Enter a mobile number like 0300 1234567.")
                .When(x => !string.IsNullOrWhiteSpace(x.Mobile));
        RuleFor(x => x.ShopName).NotEmpty().WithMessage("Enter the business's name.").MaximumLength(200);
        RuleFor(x => x.OwnerName).NotEmpty().WithMessage("Enter your name.").MaximumLength(100);
        // Every check in this chain is skipped when the username is blank. The reserved name is
        // matched after trimming and ignoring case, so " LORNELOR-Support" is refused too.
        RuleFor(x => x.Username)
            .MaximumLength(50)
            .Must(u => UsernameRegex.IsMatch(u ?? ""))
                .WithMessage("Usernames use letters, digits, dots, dashes and underscores only.")
                .Unless(x => string.IsNullOrWhiteSpace(x.Username))
            .Must(u => !string.Equals(u?.Trim(), "lornelor-support", StringComparison.OrdinalIgnoreCase))
                .WithMessage($"That username is kept for LORNELOR support. Choose another.")
                .Unless(x => string.IsNullOrWhiteSpace(x.Username));
        RuleFor(x => x.Password).LornelorPassword("Choose a password.");
        // The owner picks the kind of business at signup.
        RuleFor(x => x.Industry)
            .IsInEnum()
            .WithMessage("Choose the type of business.");
    }

    /// <summary>
    /// One or more letters, digits, underscores, dots or dashes; spaces and other characters fail.
    /// </summary>
    private static readonly Regex UsernameRegex = new(@"^[a-zA-Z0-9_.-]+$", RegexOptions.Compiled);
}
