/*
 * Builds the dropdown choices for the audit trail screen: the distinct module names and usernames
 * found in the active company's audit logs, each sorted ascending. It applies the same permission
 * and company checks as the audit trail query, then runs two separate queries from one
 * company-scoped base query.
 */
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Audit;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Audit;

public sealed record GetAuditTrailFilterOptionsQuery : IRequest<Result<AuditTrailFilterOptionsDto>>;

public sealed record AuditTrailFilterOptionsDto(
    IReadOnlyList<AuditTrailFilterOptionDto> Modules,
    IReadOnlyList<AuditTrailFilterOptionDto> Users);

public sealed class GetAuditTrailFilterOptionsQueryHandler
    : IRequestHandler<GetAuditTrailFilterOptionsQuery, Result<AuditTrailFilterOptionsDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetAuditTrailFilterOptionsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<AuditTrailFilterOptionsDto>> Handle(
        GetAuditTrailFilterOptionsQuery request,
        CancellationToken cancellationToken)
    {
        // Reuses the audit trail handler's rule so both endpoints are gated the same way; it runs
        // before the company lookup, so a caller without access gets the permission message even
        // when no company is active.
        if (!GetAuditTrailQueryHandler.CanViewAuditTrail(_currentUser))
            return Result.Failure<AuditTrailFilterOptionsDto>("Only company managers can view the audit trail.");
        if (!Common.TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<AuditTrailFilterOptionsDto>("No active company for this account. Please sign in again.");

        // Both queries below start from this company filter, so the options only list modules and
        // users from the active company's logs.
        var baseQuery = _context.AuditLogs.AsNoTracking().Where(a => a.CompanyId == companyId);

        var modules = await baseQuery
            .Select(a => a.Module)
            .Distinct()
            .OrderBy(m => m)
            .ToListAsync(cancellationToken);

        var usernames = await baseQuery
            .Select(a => a.Username)
            .Distinct()
            .OrderBy(u => u)
            .ToListAsync(cancellationToken);

        // Each stored value is passed as both arguments of its option, so the same string is shown
        // and sent back as the filter value.
        return Result.Success(new AuditTrailFilterOptionsDto(
            modules.Select(m => new AuditTrailFilterOptionDto(m, m)).ToList(),
            usernames.Select(u => new AuditTrailFilterOptionDto(u, u)).ToList()));
    }
}
