using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

// =================================================================
// UndoDepreciationCommand
//   Takes back the last month's depreciation on one asset - reverses
//   the journal entry that charged it and credits the book value up.
// =================================================================

public sealed record UndoDepreciationCommand(Guid AssetId) : IRequest<Result<UndoDepreciationResult>>, IPostsToBooks
{
    public DateTime? PostingDate => null;
}

public sealed class UndoDepreciationCommandValidator : AbstractValidator<UndoDepreciationCommand>
{
    public UndoDepreciationCommandValidator()
    {
        RuleFor(x => x.AssetId).NotEmpty();
    }
}

/// <summary>
/// The steps run in this order: find the last charged month, find that month's entry, refuse if
/// every charge is already reversed, then adjust the asset and post the mirrored entry.
/// </summary>
public sealed class UndoDepreciationCommandHandler : IRequestHandler<UndoDepreciationCommand, Result<UndoDepreciationResult>>
{
    public const string ReversalPrefix = "Reversal: ";

    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public UndoDepreciationCommandHandler(
        IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<UndoDepreciationResult>> Handle(UndoDepreciationCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "undo depreciation");
        if (denied != null) return Result.Failure<UndoDepreciationResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (company is null) return Result.Failure<UndoDepreciationResult>("No active company for this account. Please sign in again.");

        var asset = await _context.FixedAssets.FirstOrDefaultAsync(
            a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, ct);
        if (asset is null) return Result.Failure<UndoDepreciationResult>("Asset not found.");
        if (asset.IsDisposed) return Result.Failure<UndoDepreciationResult>("This asset has been disposed.");

        // Binds the month as non-null. An asset with nothing charged has nothing to undo.
        if (asset.DepreciatedThrough is not { } depreciatedThrough)
            return Result.Failure<UndoDepreciationResult>($"No depreciation has been charged on {asset.Name} in LORNELOR.");

        // The month LORNELOR last charged on this asset, and the journal entry that charged it.
        var charged = $"Depreciation {depreciatedThrough:MMM yyyy}";
        // Takes the newest entry whose description begins with "Depreciation" plus the month in
        // "MMM yyyy" form. If the month was charged more than once, the latest charge is reversed.
        var entry = await _context.JournalEntries.AsNoTracking()
            .Where(e => e.CompanyId == company.Id && !e.IsDeleted
                        && e.ReferenceType == DocumentReferenceType.FixedAsset
                        && e.ReferenceId == asset.Id
                        && e.Description.StartsWith(charged))
            .OrderByDescending(e => e.CreatedOn)
            .FirstOrDefaultAsync(ct);

        // LORNELOR books depreciation asset-by-asset now, but an entry can still have come from the
        // old monthly run that covered every asset in one go - that one carries none of this
        // asset's depreciation on its own lines, so it can't be reversed safely from here.
        if (entry is null)
            return Result.Failure<UndoDepreciationResult>(
                $"{depreciatedThrough:MMMM yyyy} on {asset.Name} wasn't charged on this asset alone: it came from the monthly run for all assets (one entry for all of them), or was counted before LORNELOR. " +
                "To correct it, post a Journal Voucher: debit its accumulated depreciation account and credit Depreciation.");

        // The reversal text is the prefix plus the charge's own description, so it begins with
        // ReversalPrefix + charged and the count below finds it. Changing either format stops the
        // guard from seeing earlier reversals.
        var reversal = ReversalPrefix + entry.Description;

        // ...unless every charge for that month has already been reversed. Without this, a
        // second click reverses the charge a second time and silently takes back a month more
        // depreciation than was ever charged.
        var assetEntries = _context.JournalEntries
            .Where(e => e.CompanyId == company.Id && !e.IsDeleted
                        && e.ReferenceId == asset.Id);
        var chargedCount = await assetEntries.CountAsync(e => e.Description.StartsWith(charged), ct);
        var taken = await assetEntries.CountAsync(e => e.Description.StartsWith(ReversalPrefix + charged), ct);
        // Charged once and reversed once gives 1 and 1, so the undo is refused. Charged twice and
        // reversed once gives 2 and 1, so one more undo is allowed.
        if (taken >= chargedCount)
            return Result.Failure<UndoDepreciationResult>($"{depreciatedThrough:MMMM yyyy} on {asset.Name} has already been taken back.");

        var lines = await _context.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntryId == entry.Id && !l.IsDeleted)
            .ToListAsync(ct);
        // A depreciation entry is all debits (charge) to credits (accumulated depreciation): total the debits.
        var amount = lines.Sum(l => l.DebitAmount);
        // Zero also covers an entry whose lines are all deleted or all zero.
        if (amount <= 0) return Result.Failure<UndoDepreciationResult>("That depreciation entry has no amount to take back.");
        // The reversal is dated on the charge's date, which the books lock ahead of this handler
        // never sees, so a closed month is checked here.
        if (await BooksLock.CheckAsync(_context, company.Id, entry.EntryDate, ct) is { } locked)
            return Result.Failure<UndoDepreciationResult>(locked);

        var username = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Uses the same summed amount that the reversal lines total, so book value and ledger move
        // by the same figure.
        asset.UndoDepreciation(amount, depreciatedThrough, username);

        // Debit and credit are swapped on each line. A 250 debit to Depreciation becomes a 250
        // credit, the mirror of the charge. The reversal is dated on the original entry's date, so
        // it falls in the charged month. The accumulated-depreciation line goes to the asset's
        // current group, where a change of group has moved the balance.
        var reversalEntryId = await _accounting.PostJournalEntryAsync(
            company.Id, entry.EntryDate, JournalEntryType.Reversal, reversal,
            lines.Select(l => new JournalLineRequest(FixedAssetGroups.IsAccumulatedAccount(l.AccountCode)
                ? FixedAssetGroups.AccumulatedAccountCode(asset.Group) : l.AccountCode, l.CreditAmount, l.DebitAmount, reversal)).ToList(),
            DocumentReferenceType.FixedAsset, asset.Id, null, username, ct);

        return Result.Success(new UndoDepreciationResult(reversalEntryId, amount, depreciatedThrough, asset.BookValue));
    }
}
