/*
 * Returns one page of a company's audit log entries for the signed-in user. Handle first checks
 * access and the active company. It then narrows the company's AuditLogs by optional date range,
 * module, action, channel, username and free-text search, counts the matches, and reads one page
 * newest first. Request dates are read as local calendar days using the server's current
 * local-to-UTC offset. Each row becomes an AuditTrailEntryDto with a formatted local time and a
 * channel label from ChannelName.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Queries;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Audit;

/// <summary>The signed-in user's company audit trail — who created / edited /
/// deleted what, and from which channel (desktop / web / phone). Company-isolated;
/// visible to company managers and Super Admin.</summary>
public sealed record GetAuditTrailQuery(
    int Page = 1,
    int PageSize = 50,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? Module = null,
    AuditAction? Action = null,
    RequestChannel? Channel = null,
    string? Username = null,
    string? Search = null,
    bool ForExport = false) : IRequest<Result<PagedResult<AuditTrailEntryDto>>>;

public sealed class GetAuditTrailQueryHandler
    : IRequestHandler<GetAuditTrailQuery, Result<PagedResult<AuditTrailEntryDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;

    public GetAuditTrailQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }

    public async Task<Result<PagedResult<AuditTrailEntryDto>>> Handle(GetAuditTrailQuery request,
        CancellationToken cancellationToken)
    {
        // Access is checked before the company lookup, so a user without rights gets the
        // permission message even when no company is active.
        if (!CanViewAuditTrail(_currentUser))
            return Result.Failure<PagedResult<AuditTrailEntryDto>>("Only company managers can view the audit trail.");
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<PagedResult<AuditTrailEntryDto>>("No active company for this account. Please sign in again.");

        var page = request.Page < 1 ? 1 : request.Page;
        // Exports clamp the size into 1 to 50000. Normal views fall back to 50 for any size
        // outside 1 to 100, so 0 and 250 both become 50.
        var pageSize = request.ForExport
            ? Math.Clamp(request.PageSize, 1, 50000)
            : (request.PageSize < 1 || request.PageSize > 100 ? 50 : request.PageSize);

        var localOffset = _dateTime.LocalNow - _dateTime.UtcNow; // server's local UTC offset
        var query = _context.AuditLogs.AsNoTracking().Where(a => a.CompanyId == companyId);
        if (request.FromDate.HasValue)
        {
            // Subtracting the offset turns local midnight into its UTC instant; with a local
            // offset of +05:00, local midnight becomes 19:00 UTC on the previous day.
            var fromUtc = request.FromDate.Value.Date - localOffset;
            query = query.Where(a => a.OccurredOn >= fromUtc);
        }
        if (request.ToDate.HasValue)
        {
            // The upper bound is the start of the day after ToDate and is exclusive, so the whole
            // ToDate day is included whatever its time part.
            var toUtcExclusive = request.ToDate.Value.Date.AddDays(1) - localOffset;
            query = query.Where(a => a.OccurredOn < toUtcExclusive);
        }
        if (!string.IsNullOrWhiteSpace(request.Module))
        {
            var module = request.Module.Trim();
            query = query.Where(a => a.Module == module);
        }
        if (request.Action.HasValue)
        {
            var action = request.Action.Value;
            query = query.Where(a => a.Action == action);
        }
        if (request.Channel.HasValue)
        {
            var channel = request.Channel.Value;
            query = query.Where(a => a.CreatedVia == channel);
        }
        if (!string.IsNullOrWhiteSpace(request.Username))
        {
            // Both sides are lowercased so the username match ignores case; Search below does the
            // same with substring matching across four columns.
            var username = request.Username.Trim().ToLower();
            query = query.Where(a => a.Username.ToLower() == username);
        }
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var search = request.Search.Trim().ToLower();
            query = query.Where(a => a.Description.ToLower().Contains(search)
                || a.EntityName.ToLower().Contains(search)
                || a.Module.ToLower().Contains(search)
                || a.Username.ToLower().Contains(search));
        }

        // The count runs on the filtered query before paging, so the result reports the total
        // matches across all pages.
        var totalCount = await query.CountAsync(cancellationToken);
        // Page 3 with size 50 skips 150 rows and takes rows 151 to 200 of the newest-first order.
        var rows = await query.OrderByDescending(a => a.OccurredOn)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        var items = rows.Select(a =>
        {
            // Adding the offset back gives the server-local time for the text column, while the
            // raw OccurredOn is passed through unchanged.
            var local = a.OccurredOn + localOffset;
            return new AuditTrailEntryDto(a.Id, a.OccurredOn, local.ToString("MMM dd, yyyy HH:mm:ss"),
                a.Username, a.Action.ToString(), a.Action, a.Module, a.EntityName, a.EntityId, a.Description,
                a.PreviousValues, a.NewValues, a.DeviceId, ChannelName(a.CreatedVia), a.AppVersion);
        }).ToList();

        return Result.Success(new PagedResult<AuditTrailEntryDto>(items, totalCount, page, pageSize));
    }

    /// <summary>Human-readable channel name for the audit detail dialog.</summary>
    public static string ChannelName(RequestChannel channel) => channel switch
    {
        RequestChannel.WindowsDesktop => "Desktop",
        RequestChannel.Web => "Web",
        RequestChannel.Phone => "Phone",
        RequestChannel.Server => "LORNELOR server",
        RequestChannel.Integration => "Integration",
        _ => "—"
    };

    /// <summary>
    /// Either the explicit permission or one of the two roles is enough.
    /// </summary>
    internal static bool CanViewAuditTrail(ICurrentUserService currentUser)
        => currentUser.HasPermission("CanViewAuditTrail")
           || currentUser.CurrentRole is UserRole.CompanyManager or UserRole.SuperAdmin;
}
