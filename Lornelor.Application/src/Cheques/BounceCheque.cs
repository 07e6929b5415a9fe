using FluentValidation;

using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Cheques;

/// <summary>
/// Reason is optional; blank text becomes "cheque bounced".
/// </summary>
public record BounceChequeCommand(Guid Id, DateTime On, string? Reason) : IRequest<Result>;

public sealed class BounceChequeCommandHandler : IRequestHandler<BounceChequeCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IMediator _mediator;
    /// <summary>
    /// Optional; without it the reversal uses the machine clock.
    /// </summary>
    private readonly IDateTimeProvider? _dateTime;

    public BounceChequeCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IMediator mediator,
        IDateTimeProvider? dateTime = null)
    {
        _context = context;
        _currentUser = currentUser;
        _mediator = mediator;
        _dateTime = dateTime;
    }

    public async Task<Result> Handle(BounceChequeCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(AppPermissions.CanCreateJournalEntry), "record bounced cheques");
        if (deny != null) return Result.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var cheque = await _context.PostDatedCheques.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId, cancellationToken);
        if (cheque == null) return Result.Failure("Cheque not found.");
        // Pending and Cleared cheques can bounce. Bounced and Cancelled ones cannot.
        if (cheque.Status is not (ChequeStatus.Pending or ChequeStatus.Cleared))
            return Result.Failure($"Cheque {cheque.ChequeNumber} is {cheque.Status.ToString().ToLowerInvariant()}.");

        // The reason is the operator's free text. The voucher it cancels carries
        // it too, so the two ledgers explain themselves the same way.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? "cheque bounced" : request.Reason.Trim();

        // A cheque that cleared booked a receipt or a payment; reverse it, so the
        // customer is owed the money again. A pending one never touched a book.
        if (cheque.Status == ChequeStatus.Cleared && cheque.VoucherId is { } voucherId)
        {
            // The reversal takes the bounce date, never later than today and
            // never earlier than the clearing entry it reverses.
            var now = _dateTime?.LocalNow ?? DateTime.Now;
            var today = now.Date;
            // The clearing date is read from the voucher itself. If the voucher is not found this
            // is null, and only the today cap applies.
            var clearedOn = await _context.Vouchers.Where(v => v.Id == voucherId)
                .Select(v => (DateTime?)v.VoucherDate)
                .FirstOrDefaultAsync(cancellationToken);
            // Example: today is the 12th and On is the 15th, so the reversal is dated the 12th. If
            // the voucher is dated the 10th and On is the 8th, it is dated the 10th.
            var reversalDate = request.On.Date > today ? today : request.On.Date;
            if (clearedOn.HasValue && clearedOn.Value.Date > reversalDate)
                reversalDate = clearedOn.Value.Date;

            var cancel = await _mediator.Send(new CancelVoucherCommand(voucherId,
                "Cheque " + cheque.ChequeNumber + " bounced: " + reason, reversalDate), cancellationToken);
            // If the reversal fails, the cheque keeps its status.
            if (cancel.IsFailure) return Result.Failure(cancel.Error);
        }

        var userId = (_currentUser.UserId?.ToString()) ?? _currentUser.Username;
        // The cheque keeps the unadjusted On, so its bounce date can differ from the reversal
        // date.
        cheque.MarkBounced(request.On, reason, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success();
    }
}
