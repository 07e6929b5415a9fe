/*
 * Carries what an undo reversed and the asset figures read afterwards.
 */
namespace Lornelor.Application.Features.FixedAssets;

public record UndoDepreciationResult(
    Guid JournalEntryId,
    decimal ReversedAmount,
    decimal AccumulatedDepreciation,
    decimal BookValue);
