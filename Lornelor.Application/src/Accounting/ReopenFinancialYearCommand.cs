using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Reopens a closed financial year, identified by its closing.
/// </summary>
public record ReopenFinancialYearCommand(Guid ClosingId) : IRequest<Result<string>>, IAffectsDashboardStats;
