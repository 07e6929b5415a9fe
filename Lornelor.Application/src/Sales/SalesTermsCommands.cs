/*
 * Holds two handlers: one creates or updates a sales scheme, and the other soft-deletes either a
 * scheme or a price list. Each handler first checks the CanEditProduct permission and the tenant
 * company, and stops with a failure Result if either is missing. Rows are looked up by id and are
 * limited to that company. Changes are stamped with the caller's user id (or username when there
 * is no id) and saved through SaveChangesAsync with that same value. The save handler checks the
 * input for each kind of scheme before it reads or writes anything.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Sales;

public sealed record SaveSalesSchemeCommand(
    Guid? Id, string Name, bool IsActive,
    DateTime? ValidFrom, DateTime? ValidTo,
    Guid? ProductId, string? ItemGroup,
    Domain.Entities.SchemeKind Kind,
    decimal Value, decimal BuyQuantity, decimal FreeQuantity, decimal MinQuantity,
    IReadOnlyList<Guid> CustomerIds,
    IReadOnlyList<string>? ShopTypes = null) : IRequest<Result<Guid>>;

public sealed class SaveSalesSchemeCommandHandler : IRequestHandler<SaveSalesSchemeCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveSalesSchemeCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveSalesSchemeCommand r, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "change schemes");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        if (string.IsNullOrWhiteSpace(r.Name))
            return Result.Failure<Guid>("Give the scheme a name.");

        // For a percentage scheme, Value must be above 0 and at most 100, so 100 passes while 0
        // and 100.5 fail.
        if (r.Kind == Domain.Entities.SchemeKind.Percent)
        {
            var off = r.Value;
            if (off <= 0 || off > 100)
                return Result.Failure<Guid>("The percentage off is more than 0 and up to 100.");
        }
        if (r.Kind == Domain.Entities.SchemeKind.AmountOff && r.Value <= 0)
            return Result.Failure<Guid>("Enter the amount off each unit.");
        if (r.Kind == Domain.Entities.SchemeKind.BuyXGetY &&
            (r.BuyQuantity <= 0 || r.FreeQuantity <= 0))
            return Result.Failure<Guid>("Enter how many to buy and how many are free.");
        // This check applies to every kind, and zero is accepted as no minimum.
        if (r.MinQuantity < 0)
            return Result.Failure<Guid>("The minimum quantity can't be below zero.");

        // Used as the creator and modifier stamp and passed to SaveChangesAsync, so a user without
        // an id is recorded by username.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // With an Id, the scheme must belong to the company and not be deleted, otherwise
        // EntityNotFoundException is thrown instead of returning a failure Result; without one, a
        // new scheme is built from company, device and user.
        var scheme = r.Id is { } sid
            ? await _db.SalesSchemes.FirstOrDefaultAsync(s => s.Id == sid && s.CompanyId == companyId && !s.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(Domain.Entities.SalesScheme), sid)
            : new Domain.Entities.SalesScheme(companyId, _device.DeviceId, userId);

        // Only a new scheme is added, because an existing one is already tracked from the query
        // above.
        if (r.Id is null) _db.SalesSchemes.Add(scheme);
        // Duplicate customer ids are dropped before storing, so [a, a, b] is saved as [a, b].
        var customersJson = System.Text.Json.JsonSerializer
            .Serialize(r.CustomerIds.Distinct().ToList());
        // The item group is kept only when no product is given, so a product id stores a null
        // group.
        scheme.Update(r.Name, r.IsActive, r.ValidFrom, r.ValidTo,
            r.ProductId, r.ProductId is null ? r.ItemGroup : null,
            r.Kind, r.Value, r.BuyQuantity, r.FreeQuantity, r.MinQuantity, customersJson, userId);
        // A null list leaves the stored shop types as they were, while an empty list is still
        // written.
        if (r.ShopTypes is not null)
            scheme.SetShopTypes(SalesTermsStore.TypesJson(r.ShopTypes), userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(scheme.Id);
    }
}

public sealed record DeleteSalesTermCommand(Guid Id, bool IsScheme) : IRequest<Result>;

public sealed class DeleteSalesTermCommandHandler : IRequestHandler<DeleteSalesTermCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public DeleteSalesTermCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    { _db = db; _currentUser = currentUser; }

    public async Task<Result> Handle(DeleteSalesTermCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "remove price lists and schemes");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // The lookup filters by company only, so a row that is already deleted is found again and
        // its stamps are rewritten.
        Domain.Entities.BaseEntity? entity =
            request.IsScheme
                ? await _db.SalesSchemes.FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == companyId, ct)
                : await _db.PriceLists.FirstOrDefaultAsync(p => p.Id == request.Id && p.CompanyId == companyId, ct);
        // A row from another company also ends here.
        if (entity is null) return Result.Failure("Not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Soft delete: the row stays in the table and is only flagged, with its stamps set here by
        // hand.
        entity.IsDeleted = true;
        entity.ModifiedOn = DateTime.UtcNow;
        entity.ModifiedBy = userId;
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
