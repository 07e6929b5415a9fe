/*
 * Carry the data for previewing a chart-of-accounts copy from a sister business: totals to add,
 * already present or in conflict, plus one row per account.
 */
namespace Lornelor.Application.Features.Accounting;

public sealed record SisterBusinessDto(Guid Id, string Name, string Code);

public sealed record ChartCopyRow(
    string Kind, string Code, string Name,
    bool IsGroup, string? ParentCode,
    string Result, string? HereName);

public sealed record ChartCopyPreviewDto(
    string From,
    int WillAdd,
    int AlreadyHere,
    int Conflicts,
    IReadOnlyList<ChartCopyRow> Rows);
