/*
 * Sets a product's FED per unit and the note its invoices should show, for the current company
 * only. A permission check, the tenant check and a non-negative rate check run in that order,
 * before any database read. The change goes through product.SetFed and is saved under the acting
 * user's id, or their username when there is none.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

/// <summary>set a product's FED per unit and what the note on the invoice should
/// read.</summary>
public sealed record SetProductFedCommand(
    Guid ProductId, decimal FedPerUnit, string? FedDescription) : IRequest<Result>;

/// <inheritdoc cref="SetProductFedCommand"/>
public sealed class SetProductFedCommandHandler : IRequestHandler<SetProductFedCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    /// <summary>Initializes a new instance.</summary>
    public SetProductFedCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<Result> Handle(SetProductFedCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanEditProduct", "change products") is { } denied)
            return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();
        // Zero is accepted; only a negative rate is refused.
        if (request.FedPerUnit < 0)
            return Result.Failure("FED a unit can't be below zero.");

        // The company filter keeps other tenants' products out, and a soft-deleted product counts
        // as not found.
        var product = await _db.Products.FirstOrDefaultAsync(
            p => p.Id == request.ProductId && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (product is null)
            return Result.Failure("Product not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        product.SetFed(request.FedPerUnit, request.FedDescription, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
