using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Search;

public sealed partial class GlobalSearchQueryHandler
    : IRequestHandler<GlobalSearchQuery, Result<IReadOnlyList<SearchHitDto>>>
{
}
