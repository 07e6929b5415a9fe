using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.MasterData;

public sealed class DeleteItemGroupCommandHandler
    : IRequestHandler<DeleteItemGroupCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService   _currentUser;

    public DeleteItemGroupCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context     = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(
        DeleteItemGroupCommand request,
        CancellationToken      ct)
    {
        var denial = PermissionGuard.Deny(_currentUser, "CanCreateProduct", "remove item groups");
        if (denial is not null) return Result.Failure(denial);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Explicit CompanyId filter, not just the tenant filter.
        var group = await _context.ItemGroups
            .FirstOrDefaultAsync(
                g => g.Id == request.Id && g.CompanyId == companyId && !g.IsDeleted, ct);
        if (group is null)
            return Result.Failure("Item group not found.");

        // Products carry item group as free text, not a foreign key, so deleting
        // this would leave those products' strings dangling. Block it instead and
        // say how many products still use it. AsNoTracking: count-only.
        var linkedCount = (await _context.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.ItemGroup != null)
                .Select(p => p.ItemGroup!)
                .ToListAsync(ct))
            .Count(g => g.Trim().Equals(group.Name, StringComparison.OrdinalIgnoreCase));

        if (linkedCount > 0)
            return Result.Failure(
                $"{linkedCount} item(s) are in {group.Name}. Move them to another group first, or switch the group off instead.");

        // Soft delete keeps the row. NameTakenAsync skips deleted rows, so the name can be used
        // again.
        group.IsDeleted = true;

        // Falls back to Username when there is no UserId.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, ct);
        return Result.Success();
    }
}
