/*
 * Holds what an import check and an import run report back: a result for each row, and a check
 * summary whose counts are worked out from the row statuses.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

public sealed record ImportRowResult(int RowNumber, string Name, ImportRowStatus Status,
    string Message, string? Group = null);

public sealed record ImportCheckResult(ImportKind Kind, IReadOnlyList<ImportRowResult> Rows,
    IReadOnlyList<string> SheetProblems, IReadOnlyList<string>? TaxChanges = null)
{
    public int Ready => Rows.Count(r => r.Status == ImportRowStatus.Ready);
    public int Updates => Rows.Count(r => r.Status == ImportRowStatus.Update);
    public int Skipped => Rows.Count(r => r.Status == ImportRowStatus.Skip);
    public int Errors => Rows.Count(r => r.Status == ImportRowStatus.Error);
    public bool AllOrNothing => ImportLayouts.IsAllOrNothing(Kind);
    /// <summary>
    /// Import is allowed only when the sheet has no problems and at least one row is Ready or
    /// Update. For all-or-nothing kinds, any Error row also blocks it. For example, 5 Ready rows
    /// and 1 Error row pass only when the kind is not all-or-nothing.
    /// </summary>
    public bool CanImport => SheetProblems.Count == 0 && Ready + Updates > 0
        && (!AllOrNothing || Errors == 0);
}

/// <summary>The outcome of importing — counts plus the lines that did not go in.</summary>
public sealed record ImportRunResult(int Added, int Updated, int Skipped,
    IReadOnlyList<ImportRowResult> Failed, int LeftOut = 0, int Lines = 0, int LeftOutGroups = 0);
