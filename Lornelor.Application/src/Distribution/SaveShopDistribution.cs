using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>One shop and what it should become - null where a field is left as it is.</summary>
public sealed record ShopDistributionInput(
    Guid CustomerId,
    Guid? RouteId,
    string? ShopType,
    int? CreditDays);

// One save is up to 20,000 shops. An empty route makes the shop unassigned -
// leaving the field null is what "do not change it" is for.
/// <summary>Save route, shop type and credit days - changed shops only.</summary>
public sealed record SaveShopDistributionCommand(IReadOnlyList<ShopDistributionInput> Shops)
    : IRequest<Result<int>>;

/// <summary>Saves routes, shop types and credit days, changed shops only.</summary>
public sealed class SaveShopDistributionCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SaveShopDistributionCommand, Result<int>>
{
    public async Task<Result<int>> Handle(SaveShopDistributionCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, nameof(UserPermissions.CanEditCustomer), "change shops") is { } denied)
            return Result.Failure<int>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        // Passes if any one of routes, shop types or credit days is switched on for the company.
        if (await DistributionGuard.OffAsync(db, companyId,
                f => f.DistRoutes || f.DistShopTypes || f.DistCreditDays, "Distribution", ct) is { } missing)
            return Result.Failure<int>(missing);

        if (request.Shops.Count > 20000)
            return Result.Failure<int>("Up to 20,000 shops at a time.");

        // A null credit-days value passes this check, since null leaves the value as it is.
        if (request.Shops.Any(s => s.CreditDays is < 0 or > 365))
            return Result.Failure<int>("Credit days are 0 to 365.");

        if (request.Shops.Any(s => s.ShopType is { Length: > 60 }))
            return Result.Failure<int>("A shop type is up to 60 letters.");

        // A shop can only be put on a route that belongs to this company - not one
        // another company's, not one that has been removed.
        var routes = request.Shops
            .Where(s => s.RouteId is { } r && r != Guid.Empty)
            .Select(s => s.RouteId!.Value)
            .Distinct()
            .ToList();

        // The count is compared with the distinct ids, so a single missing, deleted or
        // other-company route fails the whole save before any shop changes.
        if (routes.Count > 0
            && await db.SalesRoutes.CountAsync(r => r.CompanyId == companyId && !r.IsDeleted && routes.Contains(r.Id), ct) != routes.Count)
            return Result.Failure<int>("Route not found.");

        var ids = request.Shops.Select(s => s.CustomerId).Distinct().ToList();
        var shops = await db.Customers
            .Where(c => c.CompanyId == companyId && ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        var by = DistributionGuard.UserId(currentUser);
        var changed = 0;

        foreach (var input in request.Shops)
        {
            // Shops not found for this company are skipped without an error and are not counted.
            if (!shops.TryGetValue(input.CustomerId, out var shop)) continue;

            // An empty route makes the shop unassigned; no route at all leaves it as it is.
            Guid? route = input.RouteId is { } r ? (r == Guid.Empty ? (Guid?)null : r) : shop.RouteId;
            // A blank type clears it. Any other type is trimmed first, so " Retail " compares
            // equal to "Retail".
            var type = input.ShopType is null ? shop.ShopType : (string.IsNullOrWhiteSpace(input.ShopType) ? null : input.ShopType.Trim());
            var days = input.CreditDays ?? shop.CreditDays;

            // Unchanged shops are neither written nor counted, so the result counts only the
            // inputs that alter a shop.
            if (route == shop.RouteId && type == shop.ShopType && days == shop.CreditDays) continue;

            shop.SetDistribution(input.RouteId, input.ShopType, input.CreditDays, by);
            changed++;
        }

        if (changed > 0)
        {
            await db.SaveChangesAsync(by, ct);
        }
        return Result.Success(changed);
    }
}
