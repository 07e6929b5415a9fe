using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;

namespace Lornelor.Application.Features.Inventory;

/// <summary>The sending branch approves a transfer order that is still a request, after which it can be
/// sent. The approver needs the transfer approval permission; only a new, not yet approved order is
/// approved, and the requester is told when approval alerts are on.</summary>
public record ApproveTransferOrderCommand(Guid Id, DateTime? Date = null) : IRequest<Result<TransferOrderDto>>;

public sealed class ApproveTransferOrderCommandHandler(
    IApplicationDbContext db, ICurrentUserService user, IDateTimeProvider clock,
    Notifier? notifier = null) : IRequestHandler<ApproveTransferOrderCommand, Result<TransferOrderDto>>
{
    public async Task<Result<TransferOrderDto>> Handle(ApproveTransferOrderCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(user, "CanApproveTransfers", "approve transfer orders") is { } denied)
            return Result.Failure<TransferOrderDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<TransferOrderDto>();

        if (TransferOrders.SwitchedOff(await CompanyOptions.LoadAsync(db, companyId, ct)) is { } off)
            return Result.Failure<TransferOrderDto>(off);

        var order = await TransferOrders.FindAsync(db, companyId, request.Id, ct);
        if (order is null) return Result.Failure<TransferOrderDto>("Transfer order not found.");

        // Checked before IsApproved, so an order that is past New gets the status message, not the
        // already-approved one.
        if (order.Status != TransferOrderStatus.New)
            return Result.Failure<TransferOrderDto>($"{order.OrderNumber} is {TransferOrders.StatusText(order.Status).ToLowerInvariant()}; only a request is approved.");

        if (order.IsApproved) return Result.Failure<TransferOrderDto>($"{order.OrderNumber} was approved already by {order.ApprovedBy}.");

        // Audit key: the user id as text, or the username when there is no id. The same value goes
        // to the alert and to SaveChangesAsync.
        var by = user.UserId?.ToString() ?? user.Username;
        // Both dates are cut to midnight, so any time in request.Date is dropped. The approver
        // name falls back to Username when FullName is null.
        order.Approve(request.Date?.Date ?? clock.LocalNow.Date, user.FullName ?? user.Username, by);

        // tell the user who raised the request that it can be sent now
        if (await ApprovalAlerts.OnAsync(db, notifier, companyId, ct) &&
            await ApprovalAlerts.UserOfAsync(db, companyId, order.CreatedBy, ct) is { } asker)
            await ApprovalAlerts.TellAsync(notifier, companyId, new[] { asker }, user.UserId,
                $"Transfer {order.OrderNumber} approved",
                $"{user.FullName ?? user.Username} approved {order.OrderNumber}: it can be sent now (Items › Transfer Orders).",
                "items-transfer-orders", order.Id, by, ct);

        // The approval is written only here, after the alert step, so an earlier failure return
        // leaves the order unchanged in the store.
        await db.SaveChangesAsync(by, ct);
        return Result.Success(await TransferOrders.ToDtoAsync(db, order, ct));
    }
}
