/*
 * Applies an item's service flag, second unit, factor, group and optional minimum sale price. The
 * handler checks permissions and company, loads the product within that company, applies the
 * changes, runs FbrItemUnits.CorrectAsync, then saves once.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

public sealed record SetItemDetailsCommand(Guid ProductId, bool IsService,
    string SecondUnit, decimal SecondUnitFactor, string? ItemGroup = null,
    decimal? MinSalePrice = null) : IRequest<Result>;

public sealed class SetItemDetailsCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    IFbrHsUnits? hsUnits = null,
    ISettingsService? settings = null)
    : IRequestHandler<SetItemDetailsCommand, Result>
{
    public async Task<Result> Handle(SetItemDetailsCommand request, CancellationToken ct)
    {
        // Either the edit or the create permission is enough to change the details.
        var missing = PermissionGuard.Deny(currentUser, "CanEditProduct", "change items");
        // The request is refused only when both checks fail, and the edit check's message is
        // returned.
        if (missing is not null
            && PermissionGuard.Deny(currentUser, "CanCreateProduct", "add items") is not null)
            return Result.Failure(missing);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Zero passes and only negatives are refused.
        if (request.SecondUnitFactor < 0)
            return Result.Failure("How many in one can't be below zero.");

        // Matching on company and the deleted flag makes another company's item or a deleted one
        // report "Item not found."
        var product = await db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId
                && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (product is null)
            return Result.Failure("Item not found.");

        // When UserId is null, the username is recorded instead.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        product.SetItemDetails(request.IsService, request.SecondUnit,
            request.SecondUnitFactor, userId, request.ItemGroup);
        // A null minimum keeps the current one, while zero is still applied.
        if (request.MinSalePrice is { } min)
            product.SetMinSalePrice(min, userId);

        await FbrItemUnits.CorrectAsync(product, db, hsUnits, settings, userId, ct, true);

        // Saving after the correction stores everything in one call.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
