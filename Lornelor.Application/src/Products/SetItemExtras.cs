using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// The extra details on an item: its name in another language or as it should appear in a
/// manual — left blank, the main names are used — and the usual supplier and the accounts its
/// sales and purchases belong to. This is the list's expanded row, saved; the items book on
/// the accounts from these.
/// </summary>
public sealed record SetItemExtrasCommand(
    Guid ProductId,
    string? Alias,
    string? PrintName,
    Guid? DefaultSupplierId,
    string? SalesAccountCode,
    string? PurchaseAccountCode) : IRequest<Result>;

/// <summary>
/// Saves an item's alias, print name, usual supplier and sales and purchase accounts after checking
/// each reference exists in this company.
/// </summary>
public sealed class SetItemExtrasCommandHandler : IRequestHandler<SetItemExtrasCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public SetItemExtrasCommandHandler(IApplicationDbContext db, ICurrentUserService user)
        => (_db, _user) = (db, user);

    public async Task<Result> Handle(SetItemExtrasCommand request, CancellationToken ct)
    {
        string? denied = PermissionGuard.Deny(_user, "CanEditProduct", "change items");
        // Either permission is enough. When both are missing, the edit permission's message is
        // returned.
        if (denied is not null && PermissionGuard.Deny(_user, "CanCreateProduct", "add items") is not null)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var item = await _db.Products.FirstOrDefaultAsync(
            p => p.Id == request.ProductId && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (item is null) return Result.Failure("Item not found.");

        // Guid.Empty counts as no supplier. It skips this lookup and is stored as null.
        if (request.DefaultSupplierId is { } supplier && supplier != Guid.Empty
            && !await _db.Suppliers.AnyAsync(s => s.Id == supplier && s.CompanyId == companyId && !s.IsDeleted, ct))
            return Result.Failure("The usual supplier was not found.");

        // Each account is checked against its own reach, in this company.
        if (!string.IsNullOrWhiteSpace(request.SalesAccountCode)
            && !await ItemAccounts.UsableAsync(_db, companyId, request.SalesAccountCode.Trim(),
                ItemAccounts.SalesTypes, ct))
            return Result.Failure("The sales account must be an active income account.");

        // A blank code skips its check. The check looks up the trimmed code, and a purchase
        // account may be an expense or asset type.
        if (!string.IsNullOrWhiteSpace(request.PurchaseAccountCode)
            && !await ItemAccounts.UsableAsync(_db, companyId, request.PurchaseAccountCode.Trim(),
                ItemAccounts.PurchaseTypes, ct))
            return Result.Failure("The purchase account must be an active expense or asset account.");

        var by = _user.UserId?.ToString() ?? _user.Username;
        item.SetExtras(request.Alias, request.PrintName,
            request.DefaultSupplierId == Guid.Empty ? null : request.DefaultSupplierId,
            request.SalesAccountCode, request.PurchaseAccountCode, by);

        await _db.SaveChangesAsync(by, ct);
        return Result.Success();
    }
}
