/*
 * Reverses the latest depreciation charge on one asset. The handler checks the manage-company
 * permission and the active company, then confirms the asset belongs to that company and is not
 * deleted. The reversal itself is left to the accounting service. An InvalidOperationException
 * from that service becomes a failed result carrying its message.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Reverses the most recent depreciation run on an asset (the depreciation journal is
/// posted to its class's depreciation expense account), restoring the asset's book
/// value. Mistake-proofing for an irreversible accounting change.
/// </summary>
public record UndoDepreciationCommand(Guid AssetId) : IRequest<Result<UndoDepreciationResult>>, IPostsToBooks
{
    /// <summary>
    /// Returning null gives anything that reads the posting date no date to check.
    /// </summary>
    public DateTime? PostingDate => null;
}

public sealed class UndoDepreciationCommandHandler
    : IRequestHandler<UndoDepreciationCommand, Result<UndoDepreciationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public UndoDepreciationCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<UndoDepreciationResult>> Handle(UndoDepreciationCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, PermissionCodes.Actions.CanManageCompany, "undo depreciation") is { } denied)
            return Result.Failure<UndoDepreciationResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<UndoDepreciationResult>("No active company for this account. Please sign in again.");

        // The service receives only the asset id, so this lookup, filtered to the active company,
        // runs first. Disposed assets are not excluded here.
        var asset = await _context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, cancellationToken);
        if (asset is null)
            return Result.Failure<UndoDepreciationResult>("Asset not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        try
        {
            var (journalEntryId, reversedAmount) = await _accounting.UndoLastDepreciationAsync(
                request.AssetId, userId, cancellationToken);

            // The accumulated depreciation and book value come from the asset loaded above, read
            // after the undo call returns.
            return Result.Success(new UndoDepreciationResult(
                journalEntryId,
                reversedAmount,
                asset.AccumulatedDepreciation,
                asset.BookValue));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a failure, with its message passed on as is;
            // other exceptions propagate.
            return Result.Failure<UndoDepreciationResult>(ex.Message);
        }
    }
}
