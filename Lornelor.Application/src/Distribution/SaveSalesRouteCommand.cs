/*
 * Creates a new sales route or edits an existing one for the current company. The checks run in
 * this order: permission, company, the routes feature switch, required fields, lengths, code
 * uniqueness, and that the salesman belongs to the company. The first check that fails ends the
 * call with a failed Result. Once every check passes, the route is loaded or created, both cases
 * go through the same Update call, and the changes are saved under the user's id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Distribution;
public sealed record SaveSalesRouteCommand(
    Guid? Id,
    string Code,
    string Name,
    string? Area,
    string? VisitDays,
    Guid? SalesmanId,
    bool IsActive = true) : IRequest<Result<Guid>>;

public sealed class SaveSalesRouteCommandHandler : IRequestHandler<SaveSalesRouteCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveSalesRouteCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveSalesRouteCommand r, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanEditCustomer", "change routes") is { } denied)
            return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();
        if (await DistributionGuard.OffAsync(_db, companyId, f => f.DistRoutes, "Routes", ct) is { } disabled)
            return Result.Failure<Guid>(disabled);

        if (string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.Name))
            return Result.Failure<Guid>("Enter the route's code and name.");
        // The code is trimmed and upper-cased before the length and uniqueness checks, so " ab1 "
        // is checked and stored as "AB1".
        var code = r.Code.Trim().ToUpperInvariant();
        // The name's length is measured on its trimmed form.
        if (code.Length > 30 || r.Name.Trim().Length > 120)
            return Result.Failure<Guid>("The code is up to 30 letters and the name up to 120.");
        // Excluding r.Id lets an edited route keep its own code. When r.Id is null, no route is
        // excluded and every live route in the company counts.
        if (await _db.SalesRoutes.AnyAsync(
                x => x.CompanyId == companyId && !x.IsDeleted && x.Code == code && x.Id != r.Id, ct))
            return Result.Failure<Guid>($"There is a route {code} already.");
        if (r.SalesmanId is { } sid
            && !await _db.Employees.AnyAsync(e => e.Id == sid && e.CompanyId == companyId, ct))
            return Result.Failure<Guid>("Salesman not found.");

        var userId = DistributionGuard.UserId(_currentUser);
        SalesRoute route;
        // On an edit, an id that matches no live route of this company throws
        // EntityNotFoundException instead of returning a failed Result.
        if (r.Id is { } id)
        {
            route = await _db.SalesRoutes
                        .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId && !x.IsDeleted, ct)
                    ?? throw new EntityNotFoundException(nameof(SalesRoute), id);
        }
        else
        {
            // The new route is added to the context before Update, so the single SaveChangesAsync
            // below inserts it with all its values.
            route = new SalesRoute(companyId, _device.DeviceId, userId);
            _db.SalesRoutes.Add(route);
        }

        route.Update(code, r.Name, r.Area, r.VisitDays, r.SalesmanId, r.IsActive, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(route.Id);
    }
}
