/*
 * Updates a fixed asset's details, classification and group, and moves its balances between ledger
 * accounts when the group's account changes. The command record also supplies approval facts and a
 * posting date through its two interfaces. The handler checks permission, company scope, the
 * asset's state and the inputs before it changes the entity. If the old and new groups share an
 * asset account it saves at once; otherwise it posts a balanced journal to move the asset's cost
 * and accumulated depreciation.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

public sealed record UpdateFixedAssetCommand(
    Guid AssetId, string Name, FixedAssetGroup Group, int UsefulLifeYears,
    DepreciationMethod Method, decimal RatePercent, decimal ResidualValue,
    string Location, string Department, string Custodian)
    : IRequest<Result>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The ticket amount is zero; Lookup reads the asset's cost and code, and returns facts with
    /// every value null when no asset has this id.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval =>
        new("fixed-asset", ApprovalAction.Edit, decimal.Zero, Name, null, AssetId, null)
        {
            Lookup = async (db, ct) =>
                await db.FixedAssets
                    .Where(a => a.Id == AssetId)
                    .Select(a => new ApprovalFacts(a.Cost, a.Code, null))
                    .FirstOrDefaultAsync(ct)
                ?? new ApprovalFacts(null, null, null)
        };
    /// <summary>
    /// Read anew each time, so it is the date on which the property is read.
    /// </summary>
    public DateTime? PostingDate => DateTime.Today;
}

public sealed class UpdateFixedAssetCommandHandler : IRequestHandler<UpdateFixedAssetCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public UpdateFixedAssetCommandHandler(IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The asset query is limited to the current company and to assets not marked deleted, so
    /// another company's asset reads as not found.
    /// </summary>
    public async Task<Result> Handle(UpdateFixedAssetCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change fixed assets");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var asset = await _context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == companyId && !a.IsDeleted, ct);
        if (asset is null) return Result.Failure("Asset not found.");
        if (asset.IsDisposed) return Result.Failure("This asset has been disposed of, so it can't be changed.");
        if (string.IsNullOrWhiteSpace(request.Name)) return Result.Failure("Enter the asset's name.");
        if (request.UsefulLifeYears < 0) return Result.Failure("Useful life cannot be negative.");
        // A rate is required only for the declining method and must be above 0 and at most 100: 0
        // is rejected and 100 is accepted.
        if (request.Method == DepreciationMethod.Declining
            && (request.RatePercent <= 0 || request.RatePercent > 100))
            return Result.Failure("Enter the yearly depreciation rate (%), e.g. 15 for machinery and vehicles, 30 for computers.");
        // The residual value must be at least zero and below cost: with a cost of 10,000, a value
        // of 10,000 is rejected.
        if (request.ResidualValue < 0 || request.ResidualValue >= asset.Cost)
            return Result.Failure("The residual (scrap) value must be less than the cost.");
        // It also can't exceed the current book value: with a book value of 4,000, a residual of
        // 5,000 is rejected even though it is below a cost of 10,000.
        if (request.ResidualValue > asset.BookValue)
            return Result.Failure($"The residual value can't be more than the book value now ({asset.BookValue:N2}).");

        // Falls back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Captured before SetGroup so the source accounts can still be derived from it.
        var oldGroup = asset.Group;
        // Any rate sent with a non-declining method is stored as 0.
        asset.SetDetails(request.Name, request.UsefulLifeYears, request.Method,
            request.Method == DepreciationMethod.Declining ? request.RatePercent : 0, request.ResidualValue, userId);
        asset.SetClassification(request.Location, request.Department, request.Custodian, userId);

        // Changing the assigned group should move the asset account by a balanced journal.
        // If that cannot be posted, keep the old group rather than leaving ledger and register disagreeing.
        var from = FixedAssetGroups.AccountCode(oldGroup);
        var to = FixedAssetGroups.AccountCode(request.Group);
        asset.SetGroup(request.Group, userId);
        // Groups that share an asset account need no journal.
        if (from == to)
        {
            await _context.SaveChangesAsync(userId, ct);
            return Result.Success();
        }

        // Makes sure the default accounts exist before the journal refers to them.
        await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
        var reference = "Fixed asset moved to " + FixedAssetGroups.Name(request.Group) + " — " + asset.Name;
        try
        {
            // Each pair balances: cost 10,000 with accumulated depreciation 3,000 gives debits of
            // 13,000 and credits of 13,000, with the depreciation moved from the old accumulated
            // account to the new one.
            IReadOnlyList<JournalLineRequest> lines = asset.AccumulatedDepreciation <= 0
                ? [
                    new(to, asset.Cost, 0, reference),
                    new(from, 0, asset.Cost, reference)
                ]
                : [
                    new(to, asset.Cost, 0, reference),
                    new(from, 0, asset.Cost, reference),
                    new(FixedAssetGroups.AccumulatedAccountCode(oldGroup), asset.AccumulatedDepreciation, 0, reference),
                    new(FixedAssetGroups.AccumulatedAccountCode(request.Group), 0, asset.AccumulatedDepreciation, reference)
                ];
            await _accounting.PostJournalEntryAsync(
                companyId,
                DateTime.Today,
                JournalEntryType.Journal,
                reference,
                lines,
                DocumentReferenceType.FixedAsset,
                asset.Id,
                performedByEmployeeId: null,
                postedByUserId: userId,
                ct);
        }
        catch (Exception ex) when (ex is Lornelor.Domain.Exceptions.DomainException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types become a failure result; any other exception
            // propagates to the caller.
            return Result.Failure("The asset was not changed: " + ex.Message);
        }
        return Result.Success();
    }
}
