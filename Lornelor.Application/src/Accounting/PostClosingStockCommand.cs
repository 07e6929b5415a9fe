using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed record PostClosingStockCommand(DateTime Date, decimal Value)
    : IRequest<Result<ClosingStockAdjustmentDto>>, IPostsToBooks, IAffectsDashboardStats
{
    /// <summary>The day the closing stock is posted on.</summary>
    public DateTime? PostingDate => Date;
}

/// <summary>
/// Books the closing stock on the chosen day as an adjustment between the stock account and the
/// cost of goods sold: the difference between the counted value and the books. A count that
/// matches the books books nothing. Entering a figure again reverses the earlier entry rather
/// than stacking on it.
/// </summary>
public sealed class PostClosingStockCommandHandler(
    IApplicationDbContext db,
    IAccountingService accounting,
    ICurrentUserService currentUser,
    IAuditService audit) : IRequestHandler<PostClosingStockCommand, Result<ClosingStockAdjustmentDto>>
{
    public async Task<Result<ClosingStockAdjustmentDto>> Handle(PostClosingStockCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanCloseFinancialYear", "post the closing stock") is { } denied)
            return Result.Failure<ClosingStockAdjustmentDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ClosingStockAdjustmentDto>();

        if (request.Value < 0)
            return Result.Failure<ClosingStockAdjustmentDto>("Closing stock can't be below zero.");

        // Checked on the posting day before anything is written, so a closed period gets no
        // reversal either.
        if (await BooksLock.CheckAsync(db, companyId, request.Date.Date, ct) is { } closed)
            return Result.Failure<ClosingStockAdjustmentDto>(closed);

        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Makes sure the accounts the lines below post to exist.
        await accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);

        var date = request.Date.Date;

        var earlier = await ClosingStockAdjustments.EntriesAsync(db, companyId, date, ct);
        var earlierIds = earlier.Select(e => e.Id).ToList();

        var books = await ClosingStockAdjustments.BooksValueAsync(db, companyId, date, earlierIds, ct);
        // Rounded to cents before comparing, so the adjustment is in journal amounts: 1234.567
        // against books of 1200.00 gives 34.57.
        var value = decimal.Round(request.Value, 2);
        var adjustment = value - books;

        var postedBefore = await ClosingStockAdjustments.StockAdjustmentAsync(db, companyId, earlierIds, ct);
        // Same net as already posted: nothing is reversed, posted or audited. A first count equal
        // to the books (0 against 0) ends here too.
        if (adjustment == postedBefore)
            return await new GetClosingStockAdjustmentQueryHandler(db).Handle(new GetClosingStockAdjustmentQuery(date), ct);

        // Reversed in account order, so the reversal posts the same way every time rather than
        // following whatever order the rows came back in.
        var earlierNets = await ClosingStockAdjustments.NetsAsync(db, earlierIds, ct);

        // Each account's earlier net is posted back the other way, so the day's entries cancel
        // rather than stack.
        if (earlierNets.Count > 0)
        {
            // The value that stood before, e.g. books 1200.00 plus 50.00 posted gives 1250.00.
            var reversedAmount = books + postedBefore;
            // The "Reversal of closing stock" prefix is what the query relies on to skip this
            // entry when picking the reference.
            await accounting.PostJournalEntryAsync(
                companyId, date, JournalEntryType.Adjustment,
                $"Reversal of closing stock {reversedAmount:N2} on {date:dd MMM yyyy} (replaced by {value:N2})",
                [.. earlierNets
                    .OrderBy(n => n.Key, StringComparer.Ordinal)
                    .Select(n => n.Value > 0
                        ? new JournalLineRequest(n.Key, 0, n.Value, "Closing stock reversed")
                        : new JournalLineRequest(n.Key, -n.Value, 0, "Closing stock reversed"))],
                reference: ClosingStockAdjustments.Reference(date),
                userId: userId, ct: ct);
        }

        string? entryNumber = null;
        // A zero adjustment posts only the reversal and leaves the entry number null.
        if (adjustment != 0)
        {
            var description = $"Closing stock {value:N2} on {date:dd MMM yyyy} (books {books:N2})";
            List<JournalLineRequest> lines =
                adjustment > 0
                    // Counted more than the books: the difference comes in as stock, against the
                    // cost of goods sold.
                    ? [new("1104001", adjustment, 0, "Closing stock"),
                       new("5101098", 0, adjustment, "Closing stock")]
                    // Counted less: the same again, the other way about.
                    : [new("5101098", -adjustment, 0, "Closing stock"),
                       new("1104001", 0, -adjustment, "Closing stock")];

            var id = await accounting.PostJournalEntryAsync(
                companyId, date, JournalEntryType.Adjustment, description, lines,
                reference: ClosingStockAdjustments.Reference(date),
                userId: userId, ct: ct);

            // The entry number is assigned on posting, so it is read back by id.
            entryNumber = await db.JournalEntries.AsNoTracking()
                .Where(e => e.Id == id)
                .Select(e => e.EntryNumber)
                .FirstOrDefaultAsync(ct);
        }

        // Closing stock has no row of its own, hence the empty id. Previous is nonzero only when a
        // reversal was posted.
        await audit.LogAsync(
            "Accounting", "ClosingStock", Guid.Empty,
            earlier.Count > 0 ? AuditAction.Updated : AuditAction.Created,
            adjustment == 0
                ? $"Closing stock on {date:dd MMM yyyy} set to the books' own {books:N2}: no adjustment."
                : $"Closing stock on {date:dd MMM yyyy} set to {value:N2} (books {books:N2}, adjustment {adjustment:N2}).",
            null,
            new
            {
                Date = date,
                Stock = value,
                Books = books,
                Adjustment = adjustment,
                Previous = earlierNets.Count > 0 ? postedBefore : 0m
            },
            ct);

        return Result.Success(new ClosingStockAdjustmentDto(date, books, adjustment == 0 ? null : value, entryNumber));
    }
}
