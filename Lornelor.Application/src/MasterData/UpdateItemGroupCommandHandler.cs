using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class UpdateItemGroupCommandHandler
    : IRequestHandler<UpdateItemGroupCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService   _currentUser;

    public UpdateItemGroupCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context     = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(
        UpdateItemGroupCommand request,
        CancellationToken      ct)
    {
        // Same permission flag as product creation; refused users stop here before any lookup.
        var denial = PermissionGuard.Deny(_currentUser, "CanCreateProduct", "change item groups");
        if (denial is not null) return Result.Failure(denial);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Look up by CompanyId explicitly, not just the tenant filter, so this can
        // never become an update-by-Id across companies.
        var group = await _context.ItemGroups
            .FirstOrDefaultAsync(
                g => g.Id == request.Id && g.CompanyId == companyId && !g.IsDeleted, ct);
        if (group is null)
            return Result.Failure("Item group not found.");

        // Trimmed before both checks and before saving, so "  Tools  " is stored as "Tools". A
        // null name counts as empty.
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0) return Result.Failure("Enter the item group's name.");
        if (name.Length > 100) return Result.Failure("An item group's name can be up to 100 characters.");

        // Duplicate check excludes this row so you can save it unchanged.
        var dupError = await ItemGroupRules.NameTakenAsync(_context, companyId, name, group.Id, ct);
        if (dupError is not null) return Result.Failure(dupError);

        // Falls back to Username when there is no UserId.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Captured before group.Update overwrites it. Product matching below needs the old name.
        var oldName = group.Name;

        // Products carry the item group as free text, not a foreign key, so a
        // rename is carried over to every product still using the old name.
        if (!string.Equals(oldName, name, StringComparison.Ordinal))
        {
            // Loads every undeleted product with a group so matching runs in memory, trimmed and
            // case-insensitive.
            var linkedProducts = await _context.Products
                .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.ItemGroup != null)
                .ToListAsync(ct);

            foreach (var product in linkedProducts)
            {
                if (product.ItemGroup!.Trim().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    // Passes back the product's current values, so the only new input is the group
                    // name.
                    product.SetItemDetails(
                        product.IsService,
                        product.SecondUnit,
                        product.SecondUnitFactor,
                        userId,
                        name);
                }
            }
        }

        group.Update(name, request.IsService, request.Description, request.IsActive, userId);

        // One save writes the product renames and the group change together.
        await _context.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
