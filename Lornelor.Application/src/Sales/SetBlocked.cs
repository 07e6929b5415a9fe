/*
 * Blocks or unblocks a customer, supplier or product within the current company. The handler
 * requires a company from the tenant scope, checks the edit permission that matches the kind,
 * loads the non-deleted record by id and company, calls its SetBlocked with the acting user, and
 * then saves once with that same actor.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed record SetBlockedCommand(BlockKind Kind, Guid Id, bool Blocked)
    : IRequest<Result>;

public sealed class SetBlockedCommandHandler
    : IRequestHandler<SetBlockedCommand, Result>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService user;

    public SetBlockedCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        this.db = db;
        this.user = user;
    }

    public async Task<Result> Handle(SetBlockedCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Any kind other than Customer or Supplier is treated as a product, both here and in the
        // switch below.
        var (perm, label) = request.Kind switch
        {
            BlockKind.Customer => ("CanEditCustomer", "customers"),
            BlockKind.Supplier => ("CanEditSupplier", "suppliers"),
            _ => ("CanEditProduct", "items"),
        };
        // A non-null message from Deny means refusal, and it is returned before any database read.
        if (PermissionGuard.Deny(user, perm, "block " + label) is { } denied)
            return Result.Failure(denied);

        // The actor is the user id as text, or the username when there is no id.
        var actor = user.UserId?.ToString() ?? user.Username;

        switch (request.Kind)
        {
            case BlockKind.Customer:
                // The company filter makes a record from another company come back as not found.
                var c = await db.Customers.FirstOrDefaultAsync(
                    x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
                if (c is null) return Result.Failure("Customer not found.");
                c.SetBlocked(request.Blocked, actor);
                break;
            case BlockKind.Supplier:
                var s = await db.Suppliers.FirstOrDefaultAsync(
                    x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
                if (s is null) return Result.Failure("Supplier not found.");
                s.SetBlocked(request.Blocked, actor);
                break;
            default:
                var p = await db.Products.FirstOrDefaultAsync(
                    x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
                if (p is null) return Result.Failure("Item not found.");
                p.SetBlocked(request.Blocked, actor);
                break;
        }
        // Not-found paths return before this line, so nothing is saved for them.
        await db.SaveChangesAsync(actor, ct);
        return Result.Success();
    }
}
