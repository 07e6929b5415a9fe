using FluentValidation;

namespace Lornelor.Application.Features.Auth;

/// <summary>The one password rule every screen that sets a password uses.</summary>
public static class PasswordRules
{
    /// <summary>The fewest characters a LORNELOR password may have.</summary>
    public const int MinimumLength = 8;

    /// <summary>
    /// A password must be given (<paramref name="requiredMessage"/> when it isn't), be at least
    /// <see cref="MinimumLength"/> characters and at most 100.
    /// </summary>
    public static IRuleBuilderOptions<T, string?> LornelorPassword<T>(
        this IRuleBuilder<T, string?> rule, string requiredMessage = "Password is required.")
        => rule
            .NotEmpty().WithMessage(requiredMessage)
            .MinimumLength(MinimumLength).WithMessage($"Password must be at least {MinimumLength} characters.")
            .MaximumLength(100).WithMessage("Password cannot exceed 100 characters.");
}
