/*
 * Turns batch and serial tracking on or off for one product of the current company. The handler
 * checks the edit permission, resolves the tenant company, loads the non-deleted product for that
 * company, refuses tracking on a service, then applies the change under the acting user and saves.
 * Each failure comes back as a Result rather than an exception.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

/// <summary>Switches a product's batch / serial tracking on or off.</summary>
public sealed record SetProductTrackingCommand(Guid ProductId, bool Batches, bool Serials)
    : IRequest<Result>;

public sealed class SetProductTrackingCommandHandler
    : IRequestHandler<SetProductTrackingCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetProductTrackingCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetProductTrackingCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup and the database read, so a denied
        // user gets the guard's message without a query.
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "change products");
        if (denied is not null)
            return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Because the query filters on CompanyId, a product id from another company is reported as
        // not found and is left unchanged.
        var product = await _db.Products.FirstOrDefaultAsync(
            p => p.Id == request.ProductId && p.CompanyId == companyId && !p.IsDeleted, ct);

        if (product is null)
            return Result.Failure("Product not found.");

        // A service holds no stock, so it can't be tracked by batch or serial.
        if (product.IsService && (request.Batches || request.Serials))
            return Result.Failure("A service holds no stock, so it has no batches or serial numbers.");

        // The actor is the user id as text if there is one, otherwise the username. The same value
        // goes to both SetTracking and SaveChangesAsync.
        var actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        product.SetTracking(request.Batches, request.Serials, actor);

        await _db.SaveChangesAsync(actor, ct);

        return Result.Success();
    }
}
