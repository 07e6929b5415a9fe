/*
 * Creates a new company in one pass: the validator checks the wizard input, then the handler
 * builds the company row, its first financial year and an administrator user, and stores all three
 * with a single save. The company's Id is read before that save, both to link the year and the
 * user to it and as the returned result. Every audit field written here uses "system" as the
 * actor.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using CompanyEntity = Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company.Commands;

public record SetupCompanyCommand(
    string Name,
    string? TradingName,
    string? NTN,
    string? GSTNumber,
    string? Phone,
    string? Email,
    string? AddressLine1,
    string? City,
    string? Country,
    string CurrencyCode,
    string CurrencySymbol,
    DateTime FinancialYearStart,
    DateTime FinancialYearEnd,
    string AdminUsername,
    string AdminFullName,
    string AdminPassword) : IRequest<Result<Guid>>, IAffectsDashboardStats;

public sealed class SetupCompanyCommandValidator : AbstractValidator<SetupCompanyCommand>
{
    public SetupCompanyCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage("Company name is required.").MaximumLength(200).WithMessage("Company name cannot exceed 200 characters.");
        // Length(3) only checks that the code has exactly three characters; it is not compared
        // against any list of currencies.
        RuleFor(x => x.CurrencyCode).NotEmpty().WithMessage("Currency code is required.").Length(3).WithMessage("Currency code must be exactly 3 characters (e.g., PKR, USD).");
        RuleFor(x => x.CurrencySymbol).NotEmpty().WithMessage("Currency symbol is required.").MaximumLength(10).WithMessage("Currency symbol cannot exceed 10 characters.");
        // The comparison is strict, so an end date equal to the start date fails.
        RuleFor(x => x.FinancialYearEnd).GreaterThan(x => x.FinancialYearStart).WithMessage("Financial year end date must be after start date.");
        RuleFor(x => x.AdminUsername).NotEmpty().WithMessage("Administrator username is required.").MinimumLength(3).WithMessage("Username must be at least 3 characters.").Matches("^[a-zA-Z0-9_.-]+$").WithMessage("Username can only contain letters, numbers, underscores, dots, and hyphens.");
        RuleFor(x => x.AdminPassword)
            .LornelorPassword("Administrator password is required.");
        // This rule is skipped when Email is null or empty, so a missing email passes validation.
        RuleFor(x => x.Email).EmailAddress().WithMessage("Invalid email address.").When(x => !string.IsNullOrEmpty(x.Email));
    }
}

public sealed class SetupCompanyCommandHandler : IRequestHandler<SetupCompanyCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IDeviceService _deviceService;

    public SetupCompanyCommandHandler(IApplicationDbContext context, IPasswordHasher passwordHasher, IDeviceService deviceService)
    {
        _context = context;
        _passwordHasher = passwordHasher;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(SetupCompanyCommand request, CancellationToken cancellationToken)
    {
        var deviceId = _deviceService.DeviceId;

        var company = new CompanyEntity.Company(request.Name, deviceId, "system");
        // Slogan, CNIC and registration number are not part of this command, so they start as
        // null.
        company.UpdateBasicInfo(request.Name, request.TradingName, null, request.NTN, null, request.GSTNumber, null, "system");
        company.UpdateContactInfo(request.Phone, null, request.Email, null, "system");
        company.UpdateAddress(request.AddressLine1, null, request.City, null, null, request.Country, "system");
        // Decimal places are fixed at 2, the sales tax rate at null and valuation at FIFO;
        // PatchCompanyCommand can change them later.
        company.UpdateFinancialSettings(request.CurrencyCode, request.CurrencySymbol, 2, null, ValuationMethod.FIFO, "system");
        
        _context.Companies.Add(company);

        // The name uses only the two years, so a year from 2024-07-01 to 2025-06-30 is named "FY
        // 2024-2025".
        var fy = new FinancialYear(
            companyId: company.Id,
            name: $"FY {request.FinancialYearStart.Year}-{request.FinancialYearEnd.Year}",
            startDate: request.FinancialYearStart,
            endDate: request.FinancialYearEnd,
            deviceId: deviceId,
            performedBy: "system");

        _context.FinancialYears.Add(fy);

        var passwordHash = _passwordHasher.HashPassword(request.AdminPassword);
        // The username is trimmed and lowercased before storing, so "Ali.K" is saved as "ali.k".
        var adminUser = new ApplicationUser(
            username: request.AdminUsername.Trim().ToLowerInvariant(),
            fullName: request.AdminFullName,
            email: string.Empty,
            role: UserRole.Admin,
            passwordHash: passwordHash,
            deviceId: deviceId,
            companyId: company.Id);
            
        adminUser.CreatedBy = "system";
        adminUser.ModifiedBy = "system";
        _context.Users.Add(adminUser);

        // CompleteSetup is called before saving, so whatever it changes is stored together with
        // the rest.
        company.CompleteSetup();

        // This single call stores the company, the financial year and the admin user together.
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success(company.Id);
    }
}
