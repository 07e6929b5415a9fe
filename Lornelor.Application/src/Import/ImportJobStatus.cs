/*
 * Immutable snapshot of an import job's progress, outcome and any pending question, with text
 * derived for display.
 */
namespace Lornelor.Application.Features.Import;

public sealed record ImportJobStatus(
    Guid JobId,
    ImportKind Kind,
    bool Running,
    int Done,
    int Total,
    string StartedBy,
    DateTime StartedAt,
    DateTime? FinishedAt = null,
    ImportRunResult? Result = null,
    string? Error = null,
    string? QuestionTitle = null,
    string? Question = null,
    bool Interrupted = false)
{
    public bool AsksAboutLookAlikes => QuestionTitle == "Already in LORNELOR?";

    /// <summary>
    /// Empty when not running; a Total of 0 shows the recheck message, otherwise Done+1 capped at
    /// Total, so Done 3 of 10 reads "Saving 4 of 10…".
    /// </summary>
    public string ProgressText => Running
        ? Total == 0
            ? "Checking the file again before saving…"
            : $"Saving {Math.Min(Done + 1, Total):N0} of {Total:N0}…"
        : string.Empty;
}
