/*
 * Builds the dashboard's setup alerts for the current user's company. Handle reads the company id
 * from the current-user service and then runs two read-only existence checks in order. The first
 * checks for a finished, non-deleted company and the second for any financial year. Each failed
 * check adds one critical alert. The result is a success on every path, even when the list is
 * empty.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Dashboard.Queries;

public sealed record DashboardAlertDto(
    string AlertType,
    string Title,
    string Message,
    string NavigationRoute,
    AlertSeverity Severity);

public record GetDashboardAlertsQuery : IRequest<Result<IReadOnlyList<DashboardAlertDto>>>;

public sealed class GetDashboardAlertsQueryHandler
    : IRequestHandler<GetDashboardAlertsQuery, Result<IReadOnlyList<DashboardAlertDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;

    public GetDashboardAlertsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<DashboardAlertDto>>> Handle(
        GetDashboardAlertsQuery request,
        CancellationToken cancellationToken)
    {
        var alerts = new List<DashboardAlertDto>();
        // When the company id is null or Guid.Empty, an empty list is returned and neither
        // database query runs.
        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
            return Result.Success<IReadOnlyList<DashboardAlertDto>>(alerts);

        // True when no row matches all three conditions, so a missing, deleted or unfinished
        // company all give the same alert.
        var companyIncomplete = !await _context.Companies
            .AsNoTracking()
            .AnyAsync(c => c.Id == companyId && c.IsSetupComplete && !c.IsDeleted, cancellationToken);

        if (companyIncomplete)
        {
            alerts.Add(new DashboardAlertDto(
                "CompanySetup",
                "Company Setup Required",
                "Please complete your company profile to get started.",
                "//CompanySetupPage",
                AlertSeverity.Critical));
        }

        // One non-deleted financial year for the company is enough to suppress this alert,
        // whatever its dates.
        var fyMissing = !await _context.FinancialYears
            .AsNoTracking()
            .AnyAsync(fy => fy.CompanyId == companyId && !fy.IsDeleted, cancellationToken);

        if (fyMissing)
        {
            alerts.Add(new DashboardAlertDto(
                "FinancialYear",
                "No Financial Year Configured",
                "Set up a financial year before recording transactions.",
                "//FinancialYearPage",
                AlertSeverity.Critical));
        }

        _ = _dateTime;
        return Result.Success<IReadOnlyList<DashboardAlertDto>>(alerts);
    }
}
