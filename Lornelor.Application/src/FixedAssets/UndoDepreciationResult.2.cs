/*
 * Immutable record grouping a journal entry id, reversed amount, month and book value.
 */
namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Equality compares all four values, not reference identity.
/// </summary>
public record UndoDepreciationResult(
    Guid JournalEntryId,
    decimal AmountReversed,
    DateTime Month,
    decimal BookValue
);
