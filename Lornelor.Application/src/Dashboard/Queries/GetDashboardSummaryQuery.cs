using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Dashboard.Queries;

/// <summary>
/// Requests the dashboard KPI snapshot for the active company.
/// </summary>
public record GetDashboardSummaryQuery : IRequest<Result<DashboardSummaryDto>>;
