/*
 * Stores the name and designation that sign a company's tax certificates in that company's
 * settings JSON. The handler checks the CanViewReports permission and the tenant's company, trims
 * and caps both values, and saves only when they differ from what is stored, recording the current
 * user as the author.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// Saves who signs a company's tax certificates. These are kept in the company's own settings.
/// </summary>
public sealed record RememberCertificateSignerCommand(string? SignedBy, string? Designation)
    : IRequest<Result>;

public sealed class RememberCertificateSignerCommandHandler(
    IApplicationDbContext context, ICurrentUserService currentUser) : IRequestHandler<RememberCertificateSignerCommand, Result>
{
    public async Task<Result> Handle(RememberCertificateSignerCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(currentUser, "CanViewReports", "make tax certificates") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var company = await context.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company is null) return Result.Failure("No active company.");

        // Blank input clears the value; otherwise the trimmed text is cut to 100 characters, so a
        // 120-character name keeps its first 100.
        var signedBy = string.IsNullOrWhiteSpace(request.SignedBy) ? null : request.SignedBy.Trim()[..Math.Min(request.SignedBy.Trim().Length, 100)];
        var designation = string.IsNullOrWhiteSpace(request.Designation) ? null : request.Designation.Trim()[..Math.Min(request.Designation.Trim().Length, 100)];

        var settings = CompanyOptions.Parse(company.SettingsJson);
        // Unchanged values return success without writing anything.
        if (settings.CertificateSignedBy == signedBy && settings.CertificateDesignation == designation)
            return Result.Success();

        // Falls back to the username when there is no user id.
        var by = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings((settings with { CertificateSignedBy = signedBy, CertificateDesignation = designation }).ToJson(), by);
        await context.SaveChangesAsync(by, cancellationToken);
        return Result.Success();
    }
}
