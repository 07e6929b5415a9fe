namespace Lornelor.Application.Features.Accounting;

/// One row of the year's closing-stock schedule: what the books currently hold on that date, and —
/// if it has been posted — the figure that's recorded.
public sealed record ClosingStockAdjustmentDto(
    DateTime Date,
    decimal BooksValue,
    decimal? PostedValue,
    string? EntryNumber,
    string? LockedReason = null)
{
    /// True when a value has been saved for this date (even if it happens to equal the books).
    public bool IsPosted => PostedValue is not null;
    /// How far the saved figure sits from what's on the books — the amount that will move.
    public decimal Adjustment => (PostedValue ?? BooksValue) - BooksValue;
}
