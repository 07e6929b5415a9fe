/*
 * Validates a recipe request, resolves its finished product and materials against the current
 * company's products, and creates or updates the recipe with its materials stored as JSON. The
 * handler checks permission and company scope first, then the request fields, then the materials,
 * and only then touches the database. It makes one product query for both the output and the
 * materials, stamps product details onto each material line, and saves once at the end. It returns
 * the recipe id on success, and a failure message at the first rule broken.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Lornelor.Application.Features.Manufacturing;

public sealed record SaveRecipeCommand(
    Guid? Id,
    string Name,
    Guid ProductId,
    decimal OutputQuantity,
    IReadOnlyList<RecipeComponent> Components,
    decimal LabourCost,
    decimal OverheadCost,
    string? Notes,
    bool IsActive = true
) : IRequest<Result<Guid>>;

public sealed class SaveRecipeCommandHandler : IRequestHandler<SaveRecipeCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveRecipeCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveRecipeCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "change recipes");
        if (denied != null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();
        if (string.IsNullOrWhiteSpace(request.Name)) return Result.Failure<Guid>("Give the recipe a name.");
        if (request.OutputQuantity <= 0) return Result.Failure<Guid>("Enter how much one batch makes.");
        if (request.LabourCost < 0 || request.OverheadCost < 0) return Result.Failure<Guid>("Labour and overheads can't be below zero.");

        // Rows with an empty product id are dropped silently, so blank rows never count toward the
        // minimum of one material.
        var lines = request.Components.Where(c => c.ProductId != Guid.Empty).ToList();
        if (lines.Count == 0) return Result.Failure<Guid>("Add the materials the recipe uses.");
        // Wastage is inclusive at both ends: 0 and 100 pass, 100.5 fails.
        if (lines.Any(c => c.Quantity <= 0 || c.WastePercent < 0 || c.WastePercent > 100))
            return Result.Failure<Guid>("Each material needs a quantity; wastage is 0 to 100 percent.");
        if (lines.Any(c => c.ProductId == request.ProductId))
            return Result.Failure<Guid>("A product can't be a material in its own recipe.");
        if (lines.GroupBy(c => c.ProductId).Any(g => g.Count() > 1))
            return Result.Failure<Guid>("A material is in the recipe twice; put it on one line.");

        // The output product is appended so that one query loads every product the checks need.
        var ids = lines.Select(c => c.ProductId).Append(request.ProductId).ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && ids.Contains(p.Id) && !p.IsDeleted)
            .ToDictionaryAsync(p => p.Id, ct);
        // A finished product that belongs to another company, is deleted or is a service fails the
        // same way as one that doesn't exist.
        if (!products.TryGetValue(request.ProductId, out var output) || output.IsService)
            return Result.Failure<Guid>("Choose the finished product (an item kept in stock).");

        // Stamp each material's code, name and unit from its product, and refuse a service as a material.
        var missing = lines.FirstOrDefault(c => !products.TryGetValue(c.ProductId, out var p) || p.IsService);
        // The message uses the name as sent, since stamping hasn't happened yet.
        if (missing != null)
            return Result.Failure<Guid>($"{missing.Name}: a material must be an item kept in stock.");
        // Code, name and unit are taken from the product, so client-sent values are overwritten.
        var stamped = lines.Select(c => c with
        {
            Code = products[c.ProductId].Code,
            Name = products[c.ProductId].Name,
            Unit = products[c.ProductId].UnitOfMeasure
        }).ToList();

        var json = JsonSerializer.Serialize(stamped);
        // Falls back to the username when there is no user id.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        if (request.Id is { } id)
        {
            // An unknown, deleted or other-company recipe throws instead of returning a failure
            // result.
            var existing = await _db.Recipes.FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == companyId && !r.IsDeleted, ct)
                ?? throw new EntityNotFoundException("Recipe", id);
            existing.Update(request.Name, request.ProductId, request.OutputQuantity, json,
                request.LabourCost, request.OverheadCost, request.Notes, request.IsActive, user);
        }
        else
        {
            // The device id is recorded only on creation; Update takes no device.
            var recipe = new Recipe(companyId, request.Name, request.ProductId, request.OutputQuantity, json,
                request.LabourCost, request.OverheadCost, request.Notes, _device.DeviceId, user);
            _db.Recipes.Add(recipe);
            // The if-pattern variable stays in scope here, so this sets the id returned below.
            id = recipe.Id;
        }

        await _db.SaveChangesAsync(user, ct);
        return Result.Success(id);
    }
}
