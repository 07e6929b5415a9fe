/*
 * Sets or clears the barcode of one product in the active company. The handler checks the edit
 * permission and the tenant, then loads the non-deleted product. It normalises the barcode and
 * rejects one that another non-deleted product in the company already holds. It then saves through
 * UpdateDetails, passing null for every other field.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Products.Commands;

/// <summary>
/// Updates just the barcode on an existing item. An empty value clears it;
/// a non-empty value must not already be used by another item.
/// </summary>
public record SetProductBarcodeCommand(Guid ProductId, string? Barcode) : IRequest<Result>;

public sealed class SetProductBarcodeCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SetProductBarcodeCommand, Result>
{
    public async Task<Result> Handle(SetProductBarcodeCommand request, CancellationToken ct)
    {
        var deny = PermissionGuard.Deny(currentUser, "CanEditProduct", "edit products");
        if (deny is not null) return Result.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        var product = await db.Products.FirstOrDefaultAsync(
            p => p.Id == request.ProductId && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (product is null) return Result.Failure("Product not found.");

        // Whitespace-only input becomes null and clears the barcode; otherwise outer spaces are
        // trimmed, so " 123 " is stored and compared as "123".
        var barcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();

        if (!string.IsNullOrWhiteSpace(barcode))
        {
            // Skipping this product's own Id lets it keep its current barcode; deleted items and
            // other companies never block reuse.
            var dupe = await db.Products.AnyAsync(
                p => p.CompanyId == companyId && !p.IsDeleted && p.Id != product.Id && p.Barcode == barcode, ct);
            if (dupe) return Result.Failure($"Barcode {barcode} is already used by another item.");
        }

        // The user id is preferred as the audit name, with the username as a fallback.
        var modifiedBy = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Pass the barcode (empty string to clear it) and null for every
        // other field.
        product.UpdateDetails(
            code: null, barcode: barcode ?? string.Empty,
            name: null, description: null,
            categoryId: null, brandId: null, unitId: null,
            costPrice: null, salePrice: null, minStock: null,
            reorderLevel: null, isActive: null,
            modifiedBy: modifiedBy);

        await db.SaveChangesAsync(modifiedBy, ct);
        return Result.Success();
    }
}
