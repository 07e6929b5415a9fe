/*
 * Returns a company's audit log entries, newest first, narrowed by optional filters and either
 * paged or, for export, returned whole. The handler checks console access and the active company,
 * then builds one query by adding a Where for each filter that is set. After that it either loads
 * every match or counts the matches and fetches one page. CanViewAuditTrail is public and static
 * so the filter-options handler applies the same access rule.
 */
using MediatR;

using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Queries;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Audit;

/// <summary>
/// Audit trail query with filtering and pagination.
/// </summary>
public sealed record GetAuditTrailQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? Module = null,
    AuditAction? Action = null,
    string? Username = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 50,
    RequestChannel? Channel = null,
    bool ForExport = false) : IRequest<Result<PagedResult<AuditTrailEntryDto>>>;

public sealed class GetAuditTrailQueryHandler
    : IRequestHandler<GetAuditTrailQuery, Result<PagedResult<AuditTrailEntryDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetAuditTrailQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<PagedResult<AuditTrailEntryDto>>> Handle(
        GetAuditTrailQuery request, CancellationToken cancellationToken)
    {
        if (!CanViewAuditTrail(_currentUser))
            return Result.Failure<PagedResult<AuditTrailEntryDto>>(
                "Only company managers can view the audit trail.");
        if (!Common.TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<PagedResult<AuditTrailEntryDto>>(
                "No active company for this account. Please sign in again.");

        // Every filter below narrows this company-scoped query, so no entries from another company
        // are read.
        var query = _context.AuditLogs.AsNoTracking().Where(a => a.CompanyId == companyId);

        // Filtering
        if (request.FromDate.HasValue)
            query = query.Where(a => a.Timestamp >= request.FromDate.Value);
        // Adding a day makes ToDate inclusive: with ToDate at midnight of day D, entries up to but
        // not including midnight of day D+1 match, so all of day D is kept.
        if (request.ToDate.HasValue)
            query = query.Where(a => a.Timestamp < request.ToDate.Value.AddDays(1));
        if (!string.IsNullOrEmpty(request.Module))
            query = query.Where(a => a.Module == request.Module);
        if (request.Action.HasValue)
            query = query.Where(a => a.Action == request.Action.Value);
        if (!string.IsNullOrEmpty(request.Username))
            query = query.Where(a => a.Username == request.Username);
        if (request.Channel.HasValue)
            query = query.Where(a => a.Channel == request.Channel.Value);
        // Lowercasing both the term and the columns makes the match case-insensitive; the optional
        // columns are null-checked, so rows lacking them can still match on the other fields.
        if (!string.IsNullOrEmpty(request.Search))
        {
            var search = request.Search.ToLower();
            query = query.Where(a =>
                a.Message.ToLower().Contains(search) ||
                (a.EntityType != null && a.EntityType.ToLower().Contains(search)) ||
                (a.OldValues != null && a.OldValues.ToLower().Contains(search)) ||
                (a.NewValues != null && a.NewValues.ToLower().Contains(search)));
        }

        // Ordering is applied before the branch so export and paging both return entries newest
        // first, and Skip and Take below work on an ordered sequence.
        query = query.OrderByDescending(a => a.Timestamp);

        // Export ignores Page and PageSize and loads every matching row; the result reports a
        // single page whose size equals the row count, which is zero when nothing matches.
        if (request.ForExport)
        {
            var items = await query
                .Select(a => new AuditTrailEntryDto(
                    a.Id, a.Timestamp, a.Username, a.Action.ToString(),
                    a.Module, a.Message, a.Channel.ToString(),
                    a.EntityType, a.EntityId, a.OldValues, a.NewValues))
                .ToListAsync(cancellationToken);

            return Result.Success(new PagedResult<AuditTrailEntryDto>(
                items,
                TotalCount: items.Count,
                Page: 1,
                PageSize: items.Count));
        }

        // A PageSize of exactly 50, the record's default, is treated as not chosen and replaced by
        // the company's default page size; any other value goes through the pagination helper.
        var pageSize = request.PageSize == 50
            ? CompanySettingsLoader.GetDefaultPageSize()
            : Common.Helpers.PaginationHelper.Resolve(request.PageSize);
        var (page, validPageSize) = Common.Helpers.PaginationHelper.Validate(request.Page, pageSize);

        // The count runs before Skip and Take, so TotalCount covers all matches; for page 3 with a
        // page size of 20, the fetch skips 40 rows and takes 20.
        var totalCount = await query.CountAsync(cancellationToken);
        var pageItems = await query
            .Skip((page - 1) * validPageSize)
            .Take(validPageSize)
            .Select(a => new AuditTrailEntryDto(
                a.Id, a.Timestamp, a.Username, a.Action.ToString(),
                a.Module, a.Message, a.Channel.ToString(),
                a.EntityType, a.EntityId, a.OldValues, a.NewValues))
            .ToListAsync(cancellationToken);

        // The validated page and size are returned, not the raw request values.
        return Result.Success(new PagedResult<AuditTrailEntryDto>(pageItems, totalCount, page, validPageSize));
    }

    /// <summary>Users with console access to the active company may view the audit trail.</summary>
    public static bool CanViewAuditTrail(ICurrentUserService currentUser)
        => Common.CompanyAccess.HasConsoleAccess(currentUser);
}
