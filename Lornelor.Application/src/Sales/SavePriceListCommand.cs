/*
 * Creates or edits a company's price list after permission, tenant and input checks. Items are
 * collapsed to one per product and stored as a JSON string, and so are the distinct customer ids.
 * Both go through the entity's Update method. Shop types are rewritten only when the caller sends
 * them. An existing list must belong to the company and not be deleted. A new list is added to the
 * context before Update, so both cases share the same update and save path.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Create or edit a price list, resaving the whole set of items and customers.
/// </summary>
public sealed record SavePriceListCommand(
    Guid? Id,                              // null on a new list
    string Name,
    bool IsActive,
    DateTime? ValidFrom,
    DateTime? ValidTo,
    IReadOnlyList<PriceListItem> Items,
    IReadOnlyList<Guid> CustomerIds,
    // Null when the caller doesn't carry it, so the current ones stand.
    IReadOnlyList<string>? ShopTypes = null) : IRequest<Result<Guid>>;

public sealed class SavePriceListCommandHandler : IRequestHandler<SavePriceListCommand, Result<Guid>>
{
    private IApplicationDbContext _db;
    private ICurrentUserService _currentUser;
    private IDeviceService _device;

    public SavePriceListCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    /// <inheritdoc />
    public async Task<Result<Guid>> Handle(SavePriceListCommand request, CancellationToken ct)
    {
        // Deny returns a message when the user lacks CanEditProduct and null when allowed, so the
        // permission check comes before any other validation.
        var denial = PermissionGuard.Deny(_currentUser, "CanEditProduct", "change price lists");
        if (denial is not null) return Result.Failure<Guid>(denial);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();
        if (string.IsNullOrWhiteSpace(request.Name))
            return Result.Failure<Guid>("Give the price list a name.");

        // Items with an empty product id are dropped, and duplicates keep the last entry sent:
        // product A at 5 and then A at 7 leaves A at 7.
        var items = request.Items
            .Where(i => i.ProductId != Guid.Empty)
            .GroupBy(i => i.ProductId)
            .Select(g => g.Last())
            .ToList();
        // This runs after deduplication, so a request whose items all had empty ids fails here,
        // while a zero price is accepted.
        if (items.Count == 0 || items.Any(i => i.Price < 0))
            return Result.Failure<Guid>("Add the items and their prices.");
        // The dates are compared only when both are given, and equal dates pass.
        if (request.ValidTo is { } to && request.ValidFrom is { } from && to < from)
            return Result.Failure<Guid>("The last date is before the first.");

        // The username stands in when there is no user id, and this value is recorded on creation,
        // update and save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        PriceList list;
        if (request.Id is { } id)
        {
            // A missing, deleted or other-company list throws instead of returning a failed
            // result.
            list = await _db.PriceLists.FirstOrDefaultAsync(
                p => p.Id == id && p.CompanyId == companyId && !p.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(PriceList), id);
        }
        else
        {
            list = new PriceList(companyId, _device.DeviceId, userId);
            _db.PriceLists.Add(list);
        }

        list.Update(
            request.Name, request.IsActive, request.ValidFrom, request.ValidTo,
            JsonSerializer.Serialize(items),
            JsonSerializer.Serialize(request.CustomerIds.Distinct().ToList()),
            userId);
        // A null list keeps the stored shop types, while an empty list replaces them with whatever
        // TypesJson produces for no types.
        if (request.ShopTypes is not null)
            list.SetShopTypes(SalesTermsStore.TypesJson(request.ShopTypes), userId);

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(list.Id);
    }
}
