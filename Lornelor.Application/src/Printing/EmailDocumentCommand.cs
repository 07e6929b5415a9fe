/*
 * Defines the request to email a document's PDF and the FluentValidation rules checked before it
 * is handled: a well-formed recipient address, a non-empty PDF payload under a length cap, and an
 * optional message of at most 2000 characters.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Printing;

/// <summary>
/// Emails a document's PDF as an attachment. The PDF is sent as base64
/// with the request.
/// </summary>
public sealed record EmailDocumentCommand(
    Guid DocumentId,
    string Kind,
    string Number,
    string To,
    string FileName,
    string PdfBase64,
    string? Message = null) : IRequest<Result>;

public sealed class EmailDocumentCommandValidator : AbstractValidator<EmailDocumentCommand>
{
    // ~10 MB decoded.
    private const int MaxBase64Length = 14_000_000;

    public EmailDocumentCommandValidator()
    {
        RuleFor(x => x.To)
            .NotEmpty().WithMessage("Type the email address to send it to.")
            .EmailAddress().WithMessage("That email address doesn't look right.");

        RuleFor(x => x.PdfBase64)
            .NotEmpty().WithMessage("There's no PDF to send.")
            .Must(p => (p?.Length ?? 0) <= MaxBase64Length)
            .WithMessage("The PDF is too big to email (over 10 MB).");

        RuleFor(x => x.Message).MaximumLength(2000);
    }
}
