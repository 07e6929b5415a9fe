using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Posts depreciation for one asset, journalled to its class's expense account
/// (the depreciation account — CR on the class's accumulated-depreciation account).
/// <see cref="Amount"/> is optional — when omitted the handler charges what the asset's
/// schedule has due for the month, less anything posted before, so monthly runs
/// can never double-charge. Posting is per asset; the period-end close posts the whole
/// register at once.
/// </summary>
public record PostDepreciationCommand(
    Guid AssetId,
    decimal? Amount = null,
    DateTime? Date = null) : IRequest<Result<PostDepreciationResult>>, IPostsToBooks
{
    public DateTime? PostingDate => Date;
}

public record PostDepreciationResult(Guid JournalEntryId, decimal AmountPosted, decimal AccumulatedDepreciation, decimal BookValue);

/// <summary>
/// Charges one asset for its first unposted month and journals it as a single debit/credit pair
/// that references the asset.
/// </summary>
public sealed class PostDepreciationCommandHandler : IRequestHandler<PostDepreciationCommand, Result<PostDepreciationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public PostDepreciationCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<PostDepreciationResult>> Handle(PostDepreciationCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "post depreciation") is { } denied)
            return Result.Failure<PostDepreciationResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<PostDepreciationResult>("No active company for this account. Please sign in again.");

        var asset = await _context.FixedAssets
            .FirstOrDefaultAsync(a => a.Id == request.AssetId && a.CompanyId == company.Id && !a.IsDeleted, cancellationToken);
        if (asset is null)
            return Result.Failure<PostDepreciationResult>("Asset not found.");
        if (asset.IsDisposed)
            return Result.Failure<PostDepreciationResult>("This asset has been disposed.");

        // Only the first unposted month can be charged, and a month starting after the current one
        // is refused. For example, FirstMonthDue of 1 April fails on 14 March.
        var month = asset.FirstMonthDue;
        var today = DateTime.Today;
        if (month > new DateTime(today.Year, today.Month, 1))
            return Result.Failure<PostDepreciationResult>($"{asset.Name} is depreciated up to {month.AddMonths(-1):MMMM yyyy}; {month:MMMM yyyy} can be charged once it starts.");

        // A supplied amount replaces the scheduled figure but is still recorded against the same
        // month and checked below.
        var amount = request.Amount ?? asset.DueThrough(month).Amount;
        // Zero or negative amounts are refused whether supplied or computed; the message separates
        // a finished asset from one with no schedule.
        if (amount <= 0)
            return Result.Failure<PostDepreciationResult>(asset.RemainingDepreciableValue <= 0
                ? $"{asset.Name} is fully depreciated (down to its residual value)."
                : "Set a useful life or a rate on the asset, or enter a depreciation amount.");
        // The charge may equal, but never exceed, what remains above the residual value.
        if (amount > asset.RemainingDepreciableValue)
            return Result.Failure<PostDepreciationResult>($"That would over-depreciate the asset. At most {asset.RemainingDepreciableValue:N2} remains.");

        // Falls back to the username when no user id is available.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var monthEnd = month.AddMonths(1).AddDays(-1);
        // The default date is the month's last day, or today while that month is still running.
        // For March, a run on 14 March posts on 14 March and a run on 2 April posts on 31 March. A
        // supplied date is used as given, with its time dropped.
        var date = (request.Date ?? (monthEnd <= today ? monthEnd : today)).Date;
        // The books lock ahead of this handler sees no date when none is given, so the date worked
        // out here is checked against closed months.
        if (await BooksLock.CheckAsync(_context, company.Id, date, cancellationToken) is { } locked)
            return Result.Failure<PostDepreciationResult>(locked);

        // The default accounts must exist before the class account codes below are posted to.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);
        asset.RecordDepreciation(amount, month, userId);

        var description = $"Depreciation {month:MMM yyyy} — {asset.Name}";
        var options = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        var entryId = await _accounting.PostJournalEntryAsync(
            companyId: company.Id,
            date: date,
            type: JournalEntryType.Expense,
            description: description,
            lines:
            [
                // Charged to the asset's own class expense.
                new JournalLineRequest(FixedAssetGroups.DepreciationAccountCode(asset.Group, options), amount, 0, description),
                // Credited to this asset's accumulated-depreciation contra account.
                new JournalLineRequest(FixedAssetGroups.AccumulatedAccountCode(asset.Group), 0, amount, description)
            ],
            refType: DocumentReferenceType.FixedAsset,
            refId: asset.Id,
            createdBy: userId,
            cancellationToken: cancellationToken);

        // The asset totals returned already include this charge.
        return Result.Success(new PostDepreciationResult(entryId, amount, asset.AccumulatedDepreciation, asset.BookValue));
    }
}
