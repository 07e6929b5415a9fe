/*
 * Cancels an open order document that belongs to the current company. The command is marked as
 * needing approval, and its ticket's lookup reads the order's number and document key, falling
 * back to empty facts when no order has that Id. The handler loads the order within the tenant and
 * checks the permission that fits the order's kind. It rejects any order that is not open or has
 * any invoiced part, then cancels it and saves under the acting user's identity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

public record CancelOrderCommand(Guid Id) : IRequest<Result>, INeedsApproval
{
    // Carries against the source order (the action's CheckKey is "purchase-order" either way).
    ApprovalTicket? INeedsApproval.Approval => new("purchase-order", ApprovalAction.Cancel, 0m, "", TargetId: Id)
    {
        Lookup = async (db, ct) => await db.OrderDocuments
            .Where(o => o.Id == Id)
            .Select(o => new ApprovalFacts(null, o.Number, ApprovalDocuments.OrderKey(o.Kind)))
            .FirstOrDefaultAsync(ct) ?? new ApprovalFacts(null, null)
    };
}

public sealed class CancelOrderCommandHandler : IRequestHandler<CancelOrderCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public CancelOrderCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(CancelOrderCommand request, CancellationToken ct)
    {
        // Without a company in scope it fails before any database query.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Matching on CompanyId as well as Id makes another company's order report "Not found"
        // rather than being cancelled.
        var order = await _db.OrderDocuments.FirstOrDefaultAsync(
            o => o.Id == request.Id && o.CompanyId == companyId, ct);
        if (order is null) return Result.Failure("Not found.");

        // Cancelling a purchase order is a purchase-desk act; a quotation or sales order, sales.
        if (PermissionGuard.Deny(_currentUser,
                OrderDto.IsSales(order.Kind)
                    ? "CanCreateInvoice" : "CanCreatePurchase",
                "cancel it") is { } denied)
            return Result.Failure(denied);

        // The message uses the lowercased status name, so a status named Closed reads "is closed
        // already".
        if (order.Status != OrderStatus.Open)
            return Result.Failure($"{order.Number} is {order.Status.ToString().ToLowerInvariant()} already.");

        // This runs before any change, so a refused cancel leaves the order untouched.
        if (await PartBilling.HasInvoicesAsync(_db, order.Id, ct))
            return Result.Failure($"Part of {order.Number} is invoiced, so it can't be " +
                                  "cancelled. Cancel those invoices first.");

        // Prefers the user id as a string and falls back to the username when there is no id.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        order.Cancel(user);
        // The same user string goes to the save, so the cancel and its save record one identity.
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
