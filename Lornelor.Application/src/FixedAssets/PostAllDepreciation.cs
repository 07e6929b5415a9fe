using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Runs depreciation for the company's assets on the given date (or today).
/// </summary>
public sealed record PostAllDepreciationCommand(DateTime? Date = null) : IRequest<Result<PostAllDepreciationResult>>, IPostsToBooks, IAffectsDashboardStats
{
    /// <summary>
    /// A missing Date leaves PostingDate null too, and no today default is applied here.
    /// </summary>
    public DateTime? PostingDate => Date;
}

