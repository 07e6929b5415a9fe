/*
 * Cancels a goods dispatch note by its id. The command carries an approval ticket, and its lookup
 * reads the note's total and document number when approval is evaluated. The handler checks the
 * caller's permission and tenant, and loads the note only within the current company. It refuses
 * notes that are missing or already cancelled, then cancels the note and saves under the acting
 * user's identity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed record CancelGdnCommand(Guid Id)
    : IRequest<Result<string>>, INeedsApproval
{
    /// <summary>
    /// The ticket is built with a zero amount and empty text, so the real total and document number
    /// come only from Lookup.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new("gdn", ApprovalAction.Cancel,
        decimal.Zero, "", null, Id)
    {
        Lookup = async (db, ct) =>
        {
            var facts = await db.GoodsDispatchNotes.Where(g => g.Id == Id)
                .Select(g => new ApprovalFacts(g.TotalAmount, g.DocumentNumber, null))
                .FirstOrDefaultAsync(ct);
            // When no note has this id, a facts object with all nulls is returned instead of null.
            return facts ?? new ApprovalFacts(null, null, null);
        }
    };
}

public sealed class CancelGdnCommandHandler : IRequestHandler<CancelGdnCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public CancelGdnCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<string>> Handle(CancelGdnCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(PermissionName.CanCreateInvoice), "cancel a dispatch note");
        if (deny is not null) return Result.Failure<string>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<string>();

        // Notes of other companies and soft-deleted notes are reported as not found rather than as
        // forbidden.
        var gdn = await _context.GoodsDispatchNotes
            .FirstOrDefaultAsync(g => g.Id == request.Id && g.CompanyId == companyId && !g.IsDeleted, cancellationToken);
        if (gdn is null) return Result.Failure<string>("Dispatch note not found.");
        if (gdn.Status == DocumentStatus.Cancelled) return Result.Failure<string>("Already cancelled.");

        // The user id is used when present, and the username otherwise, for both the cancel and
        // the save.
        gdn.Cancel(_currentUser.UserId?.ToString() ?? _currentUser.Username);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success<string>($"Dispatch note {gdn.DocumentNumber} cancelled.");
    }
}
