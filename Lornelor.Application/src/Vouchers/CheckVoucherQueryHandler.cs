/*
 * Answers a voucher check request by passing the wrapped save command to a privately built save
 * handler's check-only path, or returns a failure when no voucher is supplied.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Vouchers;

public sealed record CheckVoucherQuery(SaveVoucherCommand Voucher)
    : IRequest<Result<VoucherCheckResult>>;

/// <summary>
/// Result of a voucher check, listing any warnings found.
/// </summary>
public sealed record VoucherCheckResult(IReadOnlyList<string> Warnings);

/// <summary>
/// Read-only "check" companion of <see cref="SaveVoucherCommandHandler"/>.
/// </summary>
public sealed class CheckVoucherQueryHandler
    : IRequestHandler<CheckVoucherQuery, Result<VoucherCheckResult>>
{
    /// <summary>
    /// Built in the constructor rather than injected, so it uses the same services this handler
    /// receives.
    /// </summary>
    private readonly SaveVoucherCommandHandler _save;

    public CheckVoucherQueryHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService auditService)
    {
        // The six services are forwarded unchanged, and only the final constructor argument is
        // passed as null.
        _save = new SaveVoucherCommandHandler(
            context, accounting, currentUser, deviceService, dateTime, auditService, null);
    }

    public Task<Result<VoucherCheckResult>> Handle(
        CheckVoucherQuery request, CancellationToken cancellationToken)
    {
        // A null voucher returns an already completed failure task without calling the save
        // handler; otherwise the task from CheckOnlyAsync is returned directly, without awaiting
        // it.
        return request.Voucher is null
            ? Task.FromResult(Result.Failure<VoucherCheckResult>("Nothing to check."))
            : _save.CheckOnlyAsync(request.Voucher, cancellationToken);
    }
}
