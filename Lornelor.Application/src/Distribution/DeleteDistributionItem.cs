using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Deletes a route (or vehicle). Customers still assigned to a deleted route are released from it.</summary>
public sealed record DeleteDistributionItemCommand(Guid Id, bool IsVehicle) : IRequest<Result>;

public sealed class DeleteDistributionItemCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<DeleteDistributionItemCommand, Result>
{
    public async Task<Result> Handle(DeleteDistributionItemCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup, so a denied user gets the permission
        // failure and no query is run.
        if (PermissionGuard.Deny(currentUser, "CanEditCustomer", "remove routes and vehicles") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var userId = DistributionGuard.UserId(currentUser);

        // Scoped to the caller's company and to rows not yet removed, so another company's id or a
        // second delete of the same item returns "Not found."
        BaseEntity? row = request.IsVehicle
            ? await db.Vehicles.FirstOrDefaultAsync(v => v.Id == request.Id && v.CompanyId == companyId && !v.IsDeleted, ct)
            : await db.SalesRoutes.FirstOrDefaultAsync(r => r.Id == request.Id && r.CompanyId == companyId && !r.IsDeleted, ct);
        if (row is null) return Result.Failure("Not found.");

        // A vehicle out on an open load sheet cannot be removed mid-trip.
        if (request.IsVehicle && await db.LoadSheets.AnyAsync(l =>
            l.CompanyId == companyId && !l.IsDeleted && l.VehicleId == request.Id && l.Status == LoadSheetStatus.Open, ct))
            return Result.Failure("This vehicle is out on a load sheet. Close the load sheet first.");

        // A customer has a single RouteId, so it can only sit on one route. For a route, release those
        // customers onto the company-wide (empty) route instead of orphaning a now-invalid id.
        if (!request.IsVehicle)
        {
            var onRoute = await db.Customers
                .Where(c => c.CompanyId == companyId && c.RouteId == request.Id)
                .ToListAsync(ct);
            // Each released customer's change is stamped with the same userId as the removed row.
            foreach (var customer in onRoute)
                customer.SetDistribution(Guid.Empty, null, null, userId);
        }

        row.IsDeleted = true; row.ModifiedOn = DateTime.UtcNow; row.ModifiedBy = userId;
        // The customer releases and the soft delete go out in one SaveChangesAsync call after the
        // open-load-sheet check has passed.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
