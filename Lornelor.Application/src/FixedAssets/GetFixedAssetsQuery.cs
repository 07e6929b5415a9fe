using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Every fixed asset on the books with what it cost, what has been written off, what is left
/// and how it is depreciated — the deterioration register at a glance.
/// </summary>
public record GetFixedAssetsQuery(bool IncludeDisposed = false) : IRequest<Result<IReadOnlyList<FixedAssetDto>>>;
