/*
 * Checks that the caller may manage the company and that a company is in scope, validates the
 * gratuity options, and stores them in the company's settings JSON. The stored JSON is parsed,
 * only the gratuity part of the payroll options is replaced, and the whole document is written
 * back.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Company-owner settings page; stored in the company's settings JSON.</summary>
public sealed record SaveGratuityOptionsCommand(GratuityOptions Options) : IRequest<Result>;

public sealed class SaveGratuityOptionsCommandHandler : IRequestHandler<SaveGratuityOptionsCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SaveGratuityOptionsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SaveGratuityOptionsCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change gratuity settings");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var o = request.Options;
        // Days per year must be 1 to 120, minimum years 0 to 10 and round-up months 0 to 11, all
        // bounds inclusive; e.g. DaysPerYear 0 or RoundUpMonths 12 is refused before any database
        // read.
        if (o.DaysPerYear is <= 0 or > 120 || o.MinYears is < 0 or > 10 || o.RoundUpMonths is < 0 or > 11)
            return Result.Failure("Days a year: 1 to 120; minimum years: 0 to 10; part year counted from 0 to 11 months.");

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("No active company.");

        var current = CompanyOptions.Parse(company.SettingsJson);
        // Nested with-expressions build a changed copy, so every other setting parsed from the
        // same JSON is kept and only Gratuity is swapped.
        var updated = current with { Payroll = current.Payroll with { Gratuity = o } };
        // Falls back to the username when there is no user id; the same value goes to both
        // SetSettings and SaveChangesAsync.
        var modifiedBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        company.SetSettings(updated.ToJson(), modifiedBy);
        await _db.SaveChangesAsync(modifiedBy, ct);
        return Result.Success();
    }
}
