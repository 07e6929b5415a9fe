/*
 * Reports the closing stock recorded for one day. It loads that day's closing-stock entries,
 * passes their ids when reading the books' value and the net adjustment they posted, and returns
 * both with the newest entry number and any books lock for the date.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

public sealed record GetClosingStockAdjustmentQuery(DateTime Date) : IRequest<Result<ClosingStockAdjustmentDto>>;

/// <summary>
/// Reads back what has been posted as closing stock for that date, so the page can tell the
/// clerk the year is already closed and what the adjustment of record is.
/// </summary>
public sealed class GetClosingStockAdjustmentQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetClosingStockAdjustmentQuery, Result<ClosingStockAdjustmentDto>>
{
    public async Task<Result<ClosingStockAdjustmentDto>> Handle(GetClosingStockAdjustmentQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ClosingStockAdjustmentDto>();

        // Dropping the time of day makes every lookup use the same calendar day.
        var date = request.Date.Date;

        var entries = await ClosingStockAdjustments.EntriesAsync(db, companyId, date, ct);
        var ids = entries.Select(e => e.Id).ToList();

        var books = await ClosingStockAdjustments.BooksValueAsync(db, companyId, date, ids, ct);
        var postedAdjustment = await ClosingStockAdjustments.StockAdjustmentAsync(db, companyId, ids, ct);

        // A net adjustment of zero reports no value. Otherwise, books of 1,000 plus a posted -150
        // gives 850.
        decimal? value = postedAdjustment == 0 ? null : books + postedAdjustment;

        // Entries whose description marks them as a reversal are skipped, so the reference names
        // the newest entry that set the figure.
        var reference = value is null ? null : entries
            .Where(e => !e.Description.StartsWith("Reversal of closing stock", StringComparison.Ordinal))
            .OrderByDescending(e => e.CreatedOn)
            .FirstOrDefault()?.EntryNumber;

        return Result.Success(new ClosingStockAdjustmentDto(
            date, books, value, reference,
            LockedReason: await BooksLock.CheckAsync(db, companyId, date, ct)));
    }
}
