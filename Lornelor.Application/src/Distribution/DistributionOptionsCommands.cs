/*
 * Reads and saves a company's distribution settings, which live inside the company's settings
 * JSON. The query parses the options for the current company and returns only the distribution
 * part. The save command checks the settings permission first, then the company in scope. It then
 * tidies the shop types, confirms the damaged-goods warehouse is one of this company's live
 * warehouses, and writes the whole settings JSON back with only the distribution part replaced.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Distribution;

public sealed record GetDistributionOptionsQuery : IRequest<Result<DistributionOptions>>;

public sealed class GetDistributionOptionsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetDistributionOptionsQuery, Result<DistributionOptions>>
{
    public async Task<Result<DistributionOptions>> Handle(GetDistributionOptionsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<DistributionOptions>();

        var options = (await CompanyOptions.LoadAsync(db, companyId, ct)).Distribution;
        return Result.Success(options);
    }
}

/// <summary>
/// An empty ShopTypes list is saved as empty, so ShopTypesOrDefault falls back to the built-in list
/// again.
/// </summary>
public sealed record SaveDistributionOptionsCommand(
    IReadOnlyList<string> ShopTypes,
    Guid? DamagedWarehouseId) : IRequest<Result>;

public sealed class SaveDistributionOptionsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SaveDistributionOptionsCommand, Result>
{
    public async Task<Result> Handle(SaveDistributionOptionsCommand request, CancellationToken ct)
    {
        var deny = PermissionGuard.Deny(currentUser, "CanManageSettings", "change distribution settings");
        if (deny is not null) return Result.Failure(deny);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Clean up what comes in: set semantics, no duplicates, no blanks, each within its column.
        var shopTypes = request.ShopTypes
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The length is checked after trimming, so surrounding spaces don't count. Distinct keeps
        // the first spelling seen: "Retail" and then "retail" saves "Retail".
        if (shopTypes.Any(t => t.Length > 60))
            return Result.Failure("A shop type is up to 60 letters.");

        // The virtual return warehouse must be ours — a stranger's id would dead-letter returns.
        if (request.DamagedWarehouseId is { } wid
            && !await db.Warehouses.AnyAsync(w => w.Id == wid && w.CompanyId == companyId && !w.IsDeleted, ct))
            return Result.Failure("Warehouse not found.");

        // Load tracked and write through the domain, like every other settings handler.
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("No active company.");

        // Parsing and then using with keeps the other option groups as they were. The distribution
        // record is replaced whole, so a null warehouse id clears one saved before.
        var options = CompanyOptions.Parse(company.SettingsJson);
        var actorId = DistributionGuard.UserId(currentUser);
        company.SetSettings((options with
        {
            Distribution = new DistributionOptions { ShopTypes = shopTypes, DamagedWarehouseId = request.DamagedWarehouseId },
        }).ToJson(), actorId);
        // The same actor id goes to SetSettings and to the save.
        await db.SaveChangesAsync(actorId, ct);

        return Result.Success();
    }
}
