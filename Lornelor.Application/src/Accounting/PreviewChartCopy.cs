/*
 * Builds a preview of copying a chart from another business: ChartCopy.PlanAsync produces the
 * plan, and its rows are tallied by result label and returned along with them.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

public sealed class PreviewChartCopyQueryHandler
    : IRequestHandler<PreviewChartCopyQuery, Result<ChartCopyPreviewDto>>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService me;

    public PreviewChartCopyQueryHandler(IApplicationDbContext db, ICurrentUserService me)
    {
        this.db = db;
        this.me = me;
    }

    public async Task<Result<ChartCopyPreviewDto>> Handle(
        PreviewChartCopyQuery request, CancellationToken ct)
    {
        var planResult = await ChartCopy.PlanAsync(
            db, me, request.FromBusinessId, request.IncludeParties, ct);

        // A planning failure is returned with its error unchanged and no preview is built.
        if (planResult.IsFailure)
            return Result.Failure<ChartCopyPreviewDto>(planResult.Error);

        var rows = planResult.Value.Rows;

        // Counts match exact label strings, so a row with any other Result stays in Rows but in no
        // count; rows labelled "Will be added", "Already here", "Will be added" give WillAdd 2,
        // AlreadyHere 1, Conflicts 0.
        return Result.Success(new ChartCopyPreviewDto(
            From: planResult.Value.From,
            WillAdd: rows.Count(r => r.Result == "Will be added"),
            AlreadyHere: rows.Count(r => r.Result == "Already here"),
            Conflicts: rows.Count(r => r.Result == "Code used here by another name"),
            Rows: rows));
    }
}
