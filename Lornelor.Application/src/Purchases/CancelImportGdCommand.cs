/*
 * Cancels one import GD for the current company and, when the GD is linked to a bill, cancels that
 * bill first by sending a CancelPurchaseInvoiceCommand through the mediator. The handler checks
 * permission and company scope, loads the non-deleted GD and rejects it if it is already
 * cancelled. A linked bill is reversed only when no landed cost references it. The GD is marked
 * cancelled and saved only after the bill reversal succeeds.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Cancels a GD. When the GD has a bill, the bill is cancelled along
/// with it, unless a landed cost still spreads over that bill.</summary>
public sealed record CancelImportGdCommand(Guid Id, string? Reason = null) :
    IRequest<Result>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing
{
    public DateTime? PostingDate => null;
}

public sealed class CancelImportGdCommandHandler
    : IRequestHandler<CancelImportGdCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _mediator;
    private readonly ICurrentUserService _currentUser;

    public CancelImportGdCommandHandler(
        IApplicationDbContext db, ISender mediator, ICurrentUserService currentUser)
    {
        _db = db;
        _mediator = mediator;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(CancelImportGdCommand request, CancellationToken ct)
    {
        using IDisposable? steps = VoucherApprovals.RunDocument(request);
        string? denied = CancelPermission.Deny(_currentUser, "import purchases");
        if (denied is not null)
            return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var record = await _db.ImportGds.FirstOrDefaultAsync(
            g => g.Id == request.Id && g.CompanyId == companyId && !g.IsDeleted, ct);
        if (record is null)
            return Result.Failure("GD not found.");
        if (record.Status == ImportGdStatus.Cancelled)
            return Result.Failure($"GD {record.GdNumber} is already cancelled.");

        // A GD without a bill skips reversal and goes straight to the cancel step below.
        if (record.PurchaseInvoiceId is { } billId)
        {
            // This check runs before the bill is cancelled, so a GD blocked by a landed cost
            // leaves its bill untouched.
            string? blocking = await ImportGdChecks.LandedCostOnAsync(
                _db, companyId, billId, ct);
            if (blocking is not null)
                return Result.Failure(
                    $"Landed cost {blocking} was added to GD {record.GdNumber}'s goods. "
                    + $"Cancel it first, then the GD.");

            Result<string> reversed;
            // The scope is disposed as soon as the send completes, before its result is inspected.
            using (ImportGdWork.Run())
            {
                reversed = await _mediator.Send(
                    new CancelPurchaseInvoiceCommand(billId,
                        request.Reason ?? $"GD {record.GdNumber} cancelled"), ct);
            }
            // The bill's error text is reworded for the GD because the match ignores case; for
            // example, "Purchase Invoice" becomes "GD 123's bill".
            if (reversed.IsFailure)
                return Result.Failure(reversed.Error.Replace(
                    "purchase invoice", $"GD {record.GdNumber}'s bill",
                    StringComparison.OrdinalIgnoreCase));
        }

        // The user ID string is preferred, and Username is used only when UserId is null.
        string cancelledBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        record.Cancel(request.Reason, cancelledBy);
        // Every failed check or failed reversal has already returned, so this save only happens
        // after each earlier step succeeded.
        await _db.SaveChangesAsync(cancelledBy, ct);
        return Result.Success();
    }
}
