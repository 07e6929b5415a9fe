/*
 * Switches the active company's stock valuation method after checking the caller's permission and
 * the requested method. The company change is saved with one SaveChangesAsync call at the end,
 * attributed to the current user. When switching to FIFO, the stock layers are rebuilt before that
 * save.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public sealed record SetStockValuationCommand(ValuationMethod Method)
    : IRequest<Result>;

public sealed class SetStockValuationCommandHandler
    : IRequestHandler<SetStockValuationCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SetStockValuationCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result> Handle(SetStockValuationCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(
            _currentUser, "CanManageCompany", "change the stock valuation method");
        if (denied is not null) { return Result.Failure(denied); }

        // Any other enum value, including an undefined numeric value, is rejected before the
        // company is loaded.
        if (request.Method is not (ValuationMethod.WeightedAverage or ValuationMethod.Fifo))
        {
            return Result.Failure("Choose weighted average or FIFO.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_db, ct);
        if (company is null)
        {
            return TenantScope.MissingCompany();
        }

        // Returning early when nothing changes skips both the layer rebuild and the save.
        if (company.InventoryValuationMethod == request.Method)
        {
            return Result.Success();
        }

        // Falls back to the username when there is no user id, and the same value goes to the
        // company, the rebuild and the save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        company.SetValuationMethod(request.Method, userId);

        if (request.Method == ValuationMethod.Fifo)
        {
            await StockLayers.RebuildAsync(_db, company.Id, _device.DeviceId, userId, ct);
        }

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
