/*
 * Edits an existing product for the caller's active company. The handler checks the edit
 * permission and the company, then loads the undeleted product. It rejects the save if the
 * product's current fingerprint no longer matches the stamp the client sent. It then normalises
 * and validates the code, and checks it is unique before applying the detail, FBR, SRO and
 * retail-price updates. Unless KeepUnit is set, the unit goes through FbrItemUnits.CorrectAsync
 * before the save.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// EditStamp carries the fingerprint that StampOf produced when the form loaded, and it is compared
/// against the product's current values before anything changes.
/// </summary>
public record UpdateProductCommand(
    Guid Id,
    string Code,
    string? Barcode,
    string Name,
    string? Description, 
    Guid? CategoryId,
    Guid? BrandId,
    Guid? UnitId,
    decimal? CostPrice,
    decimal? SalePrice,
    decimal? MinStock,
    decimal? ReorderLevel,
    bool? IsActive,
    string? HsCode = null,
    string? TaxRate = null,
    string? UnitOfMeasure = null,
    string? SaleType = null,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    decimal? RetailPrice = null,
    bool IsService = false,
    string? EditStamp = null,
    // When true, skip the FBR unit correction on save.
    bool KeepUnit = false
) : IRequest<Result>, IAffectsDashboardStats;

/// <summary>
/// hsUnits and settings are optional and are only forwarded to the unit correction step, so the
/// handler can be built without them.
/// </summary>
public sealed class UpdateProductCommandHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser,
    IFbrHsUnits? hsUnits = null,
    Lornelor.Application.Common.Interfaces.ISettingsService? settings = null)
    : IRequestHandler<UpdateProductCommand, Result>
{
    public async Task<Result> Handle(UpdateProductCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before any database access, so a caller without the right gets the
        // same answer whether or not the product exists.
        var denied = PermissionGuard.Deny(currentUser, "CanEditProduct", "edit products");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        var entity = await context.Products
            .FirstOrDefaultAsync(p => p.Id == request.Id
                && p.CompanyId == companyId && !p.IsDeleted, cancellationToken);
        if (entity is null)
            return Result.Failure("Product not found.");

        // Optimistic lock: refuse to clobber edits saved since the form loaded.
        var clash = EditStamp.Clash(request.EditStamp, StampOf(entity), "product");
        if (clash is not null) return Result.Failure(clash);

        // Codes are checked and saved trimmed and upper-cased, so " abc1 " becomes "ABC1" before
        // the uniqueness query below.
        var code = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code))
            return Result.Failure("Product code is required.");

        // Services never need an HS code, and company options are only loaded when the HS code is
        // blank because && short-circuits.
        if (!request.IsService && string.IsNullOrWhiteSpace(request.HsCode)
            && (await CompanyOptions.LoadAsync(context, companyId, cancellationToken)).Features.FbrIntegration)
            return Result.Failure("HS code is required.");

        // Excluding the product's own Id lets it keep its unchanged code, and deleted products do
        // not reserve a code.
        if (await context.Products.AnyAsync(
                p => p.CompanyId == companyId && p.Code == code && p.Id != request.Id && !p.IsDeleted,
                cancellationToken))
            return Result.Failure("Product code already exists for this company.");

        entity.UpdateDetails(
            code,
            request.Barcode,
            request.Name,
            request.Description,
            request.CategoryId,
            request.BrandId,
            request.UnitId,
            request.CostPrice,
            request.SalePrice,
            request.MinStock,
            request.ReorderLevel,
            request.IsActive,
            currentUser.Username);
        entity.UpdateFbrDetails(
            request.HsCode,
            request.TaxRate,
            request.UnitOfMeasure,
            request.SaleType,
            currentUser.Username);
        entity.UpdateSroDetails(request.SroScheduleNo,
            request.SroItemSerialNo,
            currentUser.Username);
        entity.UpdateRetailPrice(request.RetailPrice, currentUser.Username);

        // Runs after UpdateFbrDetails so the correction works on the HS code and unit just
        // applied.
        if (!request.KeepUnit)
            await FbrItemUnits.CorrectAsync(entity, context, hsUnits, settings,
                currentUser.Username, cancellationToken, mayAskFbr: true);

        try
        {
            // Passes the user id as text, or the username when there is no id.
            await context.SaveChangesAsync(
                currentUser.UserId?.ToString() ?? currentUser.Username, cancellationToken);
        }
        catch (DbUpdateException)
        {
            // A concurrent save of the same code can pass the check above and still fail here, so
            // every DbUpdateException is reported as a duplicate code.
            return Result.Failure("Product code already exists for this company.");
        }

        return Result.Success();
    }

    /// <summary>Values an edit might change — the optimistic-lock fingerprint.</summary>
    public static string StampOf(Lornelor.Domain.Entities.Product p) =>
        EditStamp.Of(p.Code, p.Barcode, p.Name, p.Description, p.SalePrice, p.IsActive,
            p.HsCode, p.TaxRate, p.UnitOfMeasure, p.SaleType, p.SroScheduleNo,
            p.SroItemSerialNo, p.RetailPrice);
}

public static class InvoiceAdHocProduct
{
    /// <summary>
    /// Takes up to eight letters or digits from the name, upper-cased, then a hyphen and six random
    /// hex characters. For example, "Blue pen 2" gives "BLUEPEN2-" plus the suffix. A name with no
    /// letters or digits falls back to "PRD".
    /// </summary>
    public static string CreateCode(string name)
    {
        var slug = new string((name ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Take(8).ToArray())
            .ToUpperInvariant();
        if (string.IsNullOrEmpty(slug)) slug = "PRD";
        return $"{slug}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}";
    }
}
