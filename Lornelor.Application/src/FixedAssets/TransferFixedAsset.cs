using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Records where an asset lives — the room it is in, the department that uses it and who answers
/// for it. Keeping that up to date is what makes the physical count
/// possible, and it answers an auditor's "who has this?".
/// </summary>
public sealed record TransferFixedAssetCommand(
    Guid AssetId, string? Location, string? Department, string? Custodian) : IRequest<Result>;

public sealed class TransferFixedAssetCommandHandler : IRequestHandler<TransferFixedAssetCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public TransferFixedAssetCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(TransferFixedAssetCommand request, CancellationToken ct)
    {
        // Checked before the tenant or asset is read.
        if (PermissionGuard.Deny(_currentUser, nameof(ICurrentUserService.CanManageCompany), "move an asset") is { } denied)
            return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Scoped to the current company, and a deleted asset gets the same "not found" answer.
        var asset = await _context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == companyId && !a.IsDeleted, ct);
        if (asset == null)
            return Result.Failure("Asset not found.");
        // A disposed asset keeps the location, department and custodian it had.
        if (asset.IsDisposed)
            return Result.Failure("This asset has been disposed of, so it can't be moved.");

        // Falls back to Username when there is no UserId.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // All three values are passed as given, nulls included. No journal entry is posted for a
        // move.
        asset.SetClassification(request.Location, request.Department, request.Custodian, userId);

        await _context.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
