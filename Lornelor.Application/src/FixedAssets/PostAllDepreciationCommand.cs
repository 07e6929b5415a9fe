/*
 * Posts depreciation across a company's whole register as a single journal entry. The handler
 * checks permission and the active company, then loads every asset that is neither deleted nor
 * disposed. It asks each asset what its schedule has due through the chosen month, records that
 * charge on the asset, and sums the amounts by account code. Those sums become debit lines on the
 * expense accounts and credit lines on the accumulated-depreciation accounts, posted through the
 * accounting service without any single-asset reference.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Posts depreciation for every asset in the register that is due, as one journal
/// entry — exactly the effect of the per-asset <see cref="PostDepreciationCommand"/>,
/// applied across the register at once. The period-close "depreciate everything" action.
/// </summary>
public record PostAllDepreciationResult(Guid? JournalEntryId, int AssetCount, decimal Total);

public sealed class PostAllDepreciationCommandHandler
    : IRequestHandler<PostAllDepreciationCommand, Result<PostAllDepreciationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Supplies the local clock that decides the current month and caps the posting date.
    /// </summary>
    private readonly IDateTimeProvider _dateTime;

    public PostAllDepreciationCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }

    public async Task<Result<PostAllDepreciationResult>> Handle(PostAllDepreciationCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "post depreciation") is { } denied)
            return Result.Failure<PostAllDepreciationResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<PostAllDepreciationResult>("No active company for this account. Please sign in again.");

        // Disposed and soft-deleted assets are filtered out here, so the loop below needs no
        // checks for them.
        var assets = await _context.FixedAssets
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted && !a.IsDisposed)
            .ToListAsync(cancellationToken);

        // Falls back to the username when there is no user id; the same value is stamped on each
        // asset's depreciation record and on the journal entry.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var today = _dateTime.LocalNow;
        var currentMonth = new DateTime(today.Year, today.Month, 1);
        var asked = (request.Date ?? today.Date).Date;
        // Only whole months are compared: any day inside the current month is accepted, while any
        // day in a later month is refused.
        if (new DateTime(asked.Year, asked.Month, 1) > currentMonth)
            return Result.Failure<PostAllDepreciationResult>($"{asked:MMMM yyyy} hasn't started yet: depreciation can be charged up to this month.");
        // The entry is never dated after today. Asking for the 25th on the 10th of the same month
        // dates the entry the 10th, but still charges through that month.
        var date = (asked < today.Date ? asked : today.Date);

        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        var month = new DateTime(asked.Year, asked.Month, 1);
        decimal total = 0;
        var count = 0;
        var byClass = new Dictionary<string, decimal>();   // credit: accumulated depreciation
        var byExpense = new Dictionary<string, decimal>(); // debit: depreciation expense

        var options = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        foreach (var asset in assets)
        {
            var due = asset.DueThrough(month).Amount;   // what the schedule has due through the month, less what's posted
            // A due amount of zero or less skips the asset without touching it or the totals.
            if (due <= 0) continue;
            // The charge is recorded on the asset inside the loop, before the journal entry
            // exists.
            asset.RecordDepreciation(due, month, userId);
            var accumulated = FixedAssetGroups.AccumulatedAccountCode(asset.Group);
            var expense = FixedAssetGroups.DepreciationAccountCode(asset.Group, options);
            // Each due amount is added to both maps, so total debits equal total credits. Two
            // assets in one group due 100 and 50 give one 150 debit and one 150 credit.
            byClass[accumulated] = byClass.GetValueOrDefault(accumulated) + due;
            byExpense[expense] = byExpense.GetValueOrDefault(expense) + due;
            total += due;
            count++;
        }

        // With nothing due the handler still succeeds, returning a null entry id and posting no
        // journal.
        if (count == 0)
            return Result.Success(new PostAllDepreciationResult(null, 0, 0));

        var description = $"Depreciation to {month:MMM yyyy} — {count} asset(s)";
        // Charged to each affected asset-class's own expense account; credited to each
        // class's accumulated-depreciation contra account.
        var lines = byExpense
            .OrderBy(c => c.Key)
            .Select(c => new JournalLineRequest(c.Key, c.Value, 0, description))
            .Concat(byClass
                .OrderBy(c => c.Key)
                .Select(c => new JournalLineRequest(c.Key, 0, c.Value, description)))
            .ToList();

        // No refId is passed because the one entry spans several assets; each asset's own
        // depreciation record carries its share.
        var entryId = await _accounting.PostJournalEntryAsync(
            companyId: company.Id,
            date: date,
            type: JournalEntryType.Expense,
            description: description,
            lines: lines,
            refType: DocumentReferenceType.FixedAsset,
            createdBy: userId,
            cancellationToken: cancellationToken);

        return Result.Success(new PostAllDepreciationResult(entryId, count, total));
    }
}
