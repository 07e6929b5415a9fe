/*
 * Validates a registration request before it reaches the handler. The username must be 3 to 50
 * characters and, once trimmed, contain only letters, digits, underscores, dots and hyphens. The
 * mobile number must match a phone pattern after spaces and hyphens are removed.
 */
using FluentValidation;

namespace Lornelor.Application.Features.Auth.Commands
{
    public sealed class RegisterUserCommandValidator
        : AbstractValidator<RegisterUserCommand>
    {
        /// <summary>
        /// The length limits apply to the untrimmed value, but this pattern is matched against the
        /// trimmed username.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex UsernameRegex = new(
            @"^[a-zA-Z0-9_.-]+$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex MobileRegex = new(
            @"^\+?[0-9]{10,15}$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        public RegisterUserCommandValidator()
        {
            RuleFor(x => x.Username)
                .NotEmpty().WithMessage("Username is required.")
                .MinimumLength(3).WithMessage("Username must be at least 3 characters.")
                .MaximumLength(50).WithMessage("Username cannot exceed 50 characters.")
                .Must(u => UsernameRegex.IsMatch(u.Trim()))
                .WithMessage("Username can only contain letters, numbers, underscores, dots, and hyphens.");

            // "012-345 6789" becomes "0123456789", which has ten digits and passes; one leading
            // plus sign is allowed, but brackets or more than 15 digits fail.
            RuleFor(x => x.MobileNumber)
                .NotEmpty().WithMessage("Mobile number is required.")
                .Must(m => MobileRegex.IsMatch(NormalizeMobile(m)))
                .WithMessage("Enter a valid mobile number (10–15 digits).");
        }

        private static string NormalizeMobile(string mobile) =>
            mobile.Trim().Replace(" ", "").Replace("-", "");
    }
}
