/*
 * Validates a request to replace a company's settings, then checks that the caller may manage
 * settings and is targeting their own active company. It loads that company and applies the new
 * values through five domain update methods, each stamped with the caller's username. It then
 * saves and writes an audit entry. Six fields are snapshotted before the updates so the audit log
 * pairs old and new values for those fields only. Each check in the handler rejects with a failure
 * Result and a message.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company.Commands;

/// <summary>
/// Every settings field is sent, not just changed ones, and the handler passes all of them on, so a
/// null here reaches the update methods as given.
/// </summary>
public record UpdateCompanyCommand(
    Guid CompanyId,
    string Name,
    string? TradingName,
    string? Slogan,
    string? NTN,
    string? CNIC,
    string? GSTNumber,
    string? RegistrationNumber,
    string? Phone,
    string? Mobile,
    string? Email,
    string? Website,
    string? AddressLine1,
    string? AddressLine2,
    string? City,
    string? State,
    string? PostalCode,
    string? Country,
    string CurrencyCode,
    string CurrencySymbol,
    int DecimalPlaces,
    decimal SalesTaxRatePercent,
    ValuationMethod ValuationMethod,
    string? InvoicePrefix,
    int InvoiceNumberLength,
    string? PurchasePrefix,
    string? QuotationPrefix,
    string? PaymentPrefix) : IRequest<Result>, IAffectsDashboardStats;

public sealed class UpdateCompanyCommandValidator : AbstractValidator<UpdateCompanyCommand>
{
    public UpdateCompanyCommandValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Company name is required.")
            .MaximumLength(200).WithMessage("Company name cannot exceed 200 characters.");

        RuleFor(x => x.CurrencyCode)
            .NotEmpty().WithMessage("Currency code is required.")
            .Length(3).WithMessage("Currency code must be exactly 3 characters.");

        // For example, 4 passes and 5 is rejected.
        RuleFor(x => x.DecimalPlaces)
            .InclusiveBetween(0, 4).WithMessage("Decimal places must be between 0 and 4.");

        // For example, 3 or 11 is rejected.
        RuleFor(x => x.InvoiceNumberLength)
            .InclusiveBetween(4, 10).WithMessage("Invoice number length must be between 4 and 10 digits.");

        // The format check runs only when Email has a value, so null or empty passes.
        RuleFor(x => x.Email)
            .EmailAddress().When(x => !string.IsNullOrEmpty(x.Email))
            .WithMessage("Invalid email address.");
    }
}

public sealed class UpdateCompanyCommandHandler : IRequestHandler<UpdateCompanyCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _auditService;

    public UpdateCompanyCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IAuditService auditService)
    {
        _context = context;
        _currentUser = currentUser;
        _auditService = auditService;
    }

    public async Task<Result> Handle(UpdateCompanyCommand request, CancellationToken cancellationToken)
    {
        // Access fails only when the caller lacks the permission and is also neither SuperAdmin
        // nor Admin; either one alone is enough.
        if (!_currentUser.HasPermission("CanManageCompany") && _currentUser.CurrentRole is not (UserRole.SuperAdmin or UserRole.Admin))
            return Result.Failure("You do not have permission to modify company settings.");

        var callerCompanyId = _currentUser.CompanyId;
        // A null or empty company ID means the account has no active company, so there is nothing
        // to update.
        if (callerCompanyId is null || callerCompanyId == Guid.Empty)
            return Result.Failure("No active company for this account. Please sign in again.");

        // The request's ID only confirms the target, and the lookup below uses the caller's own
        // company ID.
        if (request.CompanyId != callerCompanyId)
            return Result.Failure("You cannot modify another company's settings.");

        // Soft-deleted companies are filtered out, so a deleted company is reported as not found.
        var company = await _context.Companies
            .FirstOrDefaultAsync(c => c.Id == callerCompanyId && !c.IsDeleted, cancellationToken);

        if (company is null)
            return Result.Failure("Company not found.");

        // This must run before the update calls mutate the entity; otherwise the audit would
        // record the new values as the old ones.
        var previousValues = new
        {
            company.Name,
            company.NTN,
            company.GSTNumber,
            company.Phone,
            company.Email,
            company.CurrencyCode
        };

        company.UpdateBasicInfo(
            request.Name, request.TradingName, request.Slogan,
            request.NTN, request.CNIC, request.GSTNumber, request.RegistrationNumber,
            _currentUser.Username);

        company.UpdateContactInfo(
            request.Phone, request.Mobile, request.Email, request.Website,
            _currentUser.Username);

        company.UpdateAddress(
            request.AddressLine1, request.AddressLine2, request.City,
            request.State, request.PostalCode, request.Country,
            _currentUser.Username);

        company.UpdateFinancialSettings(
            request.CurrencyCode, request.CurrencySymbol, request.DecimalPlaces,
            request.SalesTaxRatePercent, request.ValuationMethod,
            _currentUser.Username);

        company.UpdateNumbering(
            request.InvoicePrefix, request.InvoiceNumberLength,
            request.PurchasePrefix, request.QuotationPrefix, request.PaymentPrefix,
            _currentUser.Username);

        // Saving comes before the audit call, so the audit entry is written only after the save
        // completes.
        await _context.SaveChangesAsync(_currentUser.UserId.ToString(), cancellationToken);

        // The new-values object lists the same six fields as the snapshot so the two can be
        // compared field by field.
        await _auditService.LogAsync(
            "CompanySettings", "Company", company.Id,
            AuditAction.Updated,
            $"Company settings updated",
            previousValues,
            new { company.Name, company.NTN, company.GSTNumber, company.Phone, company.Email, company.CurrencyCode },
            cancellationToken);

        return Result.Success();
    }
}
