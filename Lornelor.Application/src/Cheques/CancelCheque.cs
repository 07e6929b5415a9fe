using FluentValidation;

using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Cheques;

// A cheque entered by mistake. Only a Pending one can go: once it has cleared
// there is a receipt or payment voucher behind it, and once it bounced the
// voucher already carries the reversal. Cancel is for the row that never
// settled.
public record CancelChequeCommand(Guid Id, string? Reason) : IRequest<Result>;

/// <summary>
/// Only changes the cheque's status; no voucher is posted or reversed.
/// </summary>
public sealed class CancelChequeCommandHandler : IRequestHandler<CancelChequeCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Required here, since the cancellation is stamped with the current time.
    /// </summary>
    private readonly IDateTimeProvider _dateTime;

    public CancelChequeCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }

    public async Task<Result> Handle(CancelChequeCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(AppPermissions.CanCreateJournalEntry), "cancel cheques");
        if (deny != null) return Result.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var cheque = await _context.PostDatedCheques.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId, cancellationToken);
        if (cheque == null) return Result.Failure("Cheque not found.");
        if (cheque.Status != ChequeStatus.Pending)
            return Result.Failure("Only a pending cheque can be cancelled. A cleared one can be marked bounced.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The stamp is the current local time, not a requested date. A null or blank Reason is
        // passed on as given, with no default text.
        cheque.MarkCancelled(_dateTime.LocalNow, request.Reason, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success();
    }
}
