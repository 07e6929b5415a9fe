using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Behaviors;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

// "Nauji / Redaguoti asmenį" — add someone who can reach one or more of the
// caller's businesses on this account, and change what an existing account may
// reach there.
//
// The person signs in with their email address or username; a new person is
// given a first password.
public sealed partial record SaveAccountPersonCommand : ILogActivity
{
    public string Description(string? _) => Id is null
        ? $"Pridėtas subkonto asmuo: {FullName}".Trim()
        : $"Pakeistas subkonto asmuo: {FullName}".Trim();
}

public sealed class SaveAccountPersonCommandValidator : AbstractValidator<SaveAccountPersonCommand>
{
    public SaveAccountPersonCommandValidator()
    {
        RuleFor(x => x.Username)
            .MinimumLength(3).WithMessage("Username must be at least 3 characters.")
            .MaximumLength(50).WithMessage("Username cannot exceed 50 characters.")
            .Matches("^[a-zA-Z0-9_.-]+$").WithMessage("Username can only contain letters, numbers, underscores, dots, and hyphens.")
                .Must(u => !string.Equals(u?.Trim(), "lornelor-support", StringComparison.OrdinalIgnoreCase))
                    .WithMessage("That username is kept for LORNELOR support. Choose another.")
            .When(x => !string.IsNullOrWhiteSpace(x.Username));
        RuleFor(x => x.FullName).NotEmpty().WithMessage("Full name is required.")
            .MaximumLength(100).WithMessage("Full name cannot exceed 100 characters.");
        RuleFor(x => x.Email)
            .Must(e => EmailAddresses.Normalize(e) is not null).WithMessage("That email address doesn't look right.")
            .When(x => !string.IsNullOrWhiteSpace(x.Email));
        RuleFor(x => x.Email).NotEmpty().WithMessage("Type the person's email address: they sign in with it.")
            .When(x => !x.Id.HasValue && string.IsNullOrWhiteSpace(x.Email));

        RuleFor(x => x.Password).LornelorPassword("Give the new person a first password.")
            .When(x => !x.Id.HasValue);

        RuleFor(x => x.Access).NotNull();
    }
}
