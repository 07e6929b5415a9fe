using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Posts the disposal of an asset. Any accumulated depreciation is relieved, the
/// asset is removed at cost, sale proceeds (if any) are booked to the chosen cash or
/// bank account, and the difference against book value goes to the gain or loss
/// account. The asset is then marked disposed.
/// </summary>
public sealed record DisposeFixedAssetCommand(
    Guid AssetId,
    DateTime Date,
    /// <summary>Sale price received; zero for a write-off.</summary>
    decimal Proceeds = 0,
    /// <summary>The cash/bank account the <paramref name="Proceeds"/> arrived in —
    /// required when Proceeds is above zero.</summary>
    string? ProceedsAccountCode = null) : IRequest<Result<DisposeFixedAssetResult>>, IPostsToBooks, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>Dispose can lose the seller money, so it's gated behind approval
    /// too; the lookup supplies the asset's cost and code.</summary>
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "fixed-asset",
        Action: ApprovalAction.Dispose,
        Amount: 0m,
        Description: $"Dispose (sold for Rs {Proceeds:N0})",
        Date: Date,
        TargetId: AssetId)
    {
        Lookup = async (db, ct) =>
        {
            // The approval lookup reads the asset by id alone, without the company or deleted
            // filters the handler applies.
            var facts = await db.FixedAssets
                .Where(a => a.Id == AssetId)
                .Select(a => new ApprovalFacts(a.Cost, a.Code, null))
                .FirstOrDefaultAsync(ct);
            // An unknown asset yields all-null facts rather than a null result.
            return facts ?? new ApprovalFacts(null, null, null);
        },
    };

    public DateTime? PostingDate => Date;
}

public sealed record DisposeFixedAssetResult(Guid JournalEntryId, decimal BookValue, decimal GainOrLoss);

public sealed class DisposeFixedAssetCommandHandler(
    IApplicationDbContext context,
    IAccountingService accounting,
    ICurrentUserService currentUser)
    : IRequestHandler<DisposeFixedAssetCommand, Result<DisposeFixedAssetResult>>
{
    // The accounts a disposal's gain or loss is posted to.
    private const string GainAccount = "4201002";
    private const string LossAccount = "6103003";

    public async Task<Result<DisposeFixedAssetResult>> Handle(DisposeFixedAssetCommand request, CancellationToken ct)
    {
        // Deny returns null when the user may proceed.
        var post = PermissionGuard.Deny(currentUser, "CanManageCompany", "dispose fixed assets");
        if (post is not null)
            return Result.Failure<DisposeFixedAssetResult>(post);

        var company = await CompanyContext.GetActiveCompanyAsync(context, ct);
        if (company == null)
            return Result.Failure<DisposeFixedAssetResult>("No active company for this account. Please sign in again.");

        var asset = await context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, ct);
        if (asset == null)
            return Result.Failure<DisposeFixedAssetResult>("Asset not found.");
        if (asset.IsDisposed)
            return Result.Failure<DisposeFixedAssetResult>("This asset has already been disposed.");

        if (request.Proceeds < 0)
            return Result.Failure<DisposeFixedAssetResult>("Sale proceeds can't be negative.");

        // Rounding happens after the negative check, so 0.004 becomes zero and then needs no
        // proceeds account and adds no line.
        var proceeds = Math.Round(request.Proceeds, 2);
        if (proceeds > 0 && string.IsNullOrWhiteSpace(request.ProceedsAccountCode))
            return Result.Failure<DisposeFixedAssetResult>(
                "Choose where the sale proceeds were received (cash or bank).");
        // The time of day is dropped before comparing with the acquisition date and posting.
        var date = request.Date.Date;
        if (date < asset.AcquisitionDate)
            return Result.Failure<DisposeFixedAssetResult>(
                $"A disposal can't be dated before the asset was acquired ({asset.AcquisitionDate:dd MMM yyyy}).");

        var cost = asset.Cost;
        var accumulated = asset.AccumulatedDepreciation;
        var bookValue = asset.BookValue;
        // Example: proceeds 25,000 against book value 40,000 gives a loss of 15,000.
        var gainOrLoss = proceeds - bookValue; // positive = gain on sale, negative = loss

        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        await accounting.EnsureDefaultAccountsAsync(company.Id, userId, ct);
        var assetAccount = FixedAssetGroups.AccountCode(asset.Group);
        var narration = "Disposal of fixed asset — " + asset.Name;

        // Debits are accumulated, proceeds and loss, and the credits are cost and gain, so the
        // entry balances only if book value equals cost less accumulated. Example: cost 100,000
        // and accumulated 60,000 give debits 60,000 + 25,000 + 15,000 = 100,000.
        var lines = new List<JournalLineRequest>();
        // Zero amounts add no line, and a zero gain or loss books neither account.
        if (accumulated > 0)   // relieve accumulated depreciation
            lines.Add(new JournalLineRequest(FixedAssetGroups.AccumulatedAccountCode(asset.Group), accumulated, 0m, narration));
        lines.Add(new JournalLineRequest(assetAccount, 0m, cost, narration));   // remove the asset at cost
        if (proceeds > 0)      // sale proceeds received
            lines.Add(new JournalLineRequest(request.ProceedsAccountCode!, proceeds, 0m, narration));
        if (gainOrLoss > 0)    // gain on sale
            lines.Add(new JournalLineRequest(GainAccount, 0m, gainOrLoss, narration));
        else if (gainOrLoss < 0) // loss on sale
            lines.Add(new JournalLineRequest(LossAccount, -gainOrLoss, 0m, narration));

        Guid journalEntryId;
        try
        {
            journalEntryId = await accounting.PostJournalEntryAsync(
                company.Id, date, JournalEntryType.Manual, narration, lines,
                DocumentReferenceType.FixedAsset, asset.Id, null, userId, ct);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types become a failure result, and any other exception
            // propagates.
            return Result.Failure<DisposeFixedAssetResult>("The asset was not disposed: " + ex.Message);
        }

        // The asset is marked disposed only after the journal posts, so a rejected posting leaves
        // it undisposed.
        asset.Dispose(date, userId);

        await context.SaveChangesAsync(userId, ct);

        return Result.Success(new DisposeFixedAssetResult(journalEntryId, bookValue, gainOrLoss));
    }
}
