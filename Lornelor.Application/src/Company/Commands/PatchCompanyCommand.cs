/*
 * Defines a partial-update request for company settings in which every field is optional and
 * defaults to null, plus a FluentValidation validator that checks each rule only when its field is
 * supplied.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company.Commands;

public record PatchCompanyCommand(
    string? Name = null,
    string? TradingName = null,
    string? Slogan = null,
    string? NTN = null,
    string? CNIC = null,
    string? GSTNumber = null,
    string? RegistrationNumber = null,
    string? Phone = null,
    string? Mobile = null,
    string? Email = null,
    string? Website = null,
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? City = null,
    string? State = null,
    string? PostalCode = null,
    string? Country = null,
    string? CurrencyCode = null,
    string? CurrencySymbol = null,
    int? DecimalPlaces = null,
    ValuationMethod? ValuationMethod = null,
    string? InvoicePrefix = null,
    int? InvoiceNumberLength = null,
    string? PurchasePrefix = null,
    string? QuotationPrefix = null,
    string? PaymentPrefix = null,
    decimal? SalesTaxRatePercent = null
) : IRequest<Result>, IAffectsDashboardStats;

public sealed class PatchCompanyCommandValidator : AbstractValidator<PatchCompanyCommand>
{
    public PatchCompanyCommandValidator()
    {
        // A null name skips this rule, but an empty or whitespace-only name fails, so a supplied
        // name must contain text.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Company name cannot be empty.")
            .When(x => x.Name != null);

        // Unlike Name, both null and an empty string skip the email check, so an empty email
        // passes validation.
        RuleFor(x => x.Email).EmailAddress().WithMessage("Invalid email address.")
            .When(x => !string.IsNullOrEmpty(x.Email));

        // Bounds are inclusive: 0 and 4 pass, while -1 or 5 fails.
        RuleFor(x => x.DecimalPlaces).InclusiveBetween(0, 4)
            .When(x => x.DecimalPlaces.HasValue);
    }
}
