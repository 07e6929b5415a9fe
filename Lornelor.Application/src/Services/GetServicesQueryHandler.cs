/*
 * Lists the active company's non-deleted services sorted by name, optionally limited to active
 * ones. Each service is mapped with its components to a ServiceDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Services;

public sealed class GetServicesQueryHandler
    : IRequestHandler<GetServicesQuery, Result<IReadOnlyList<ServiceDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetServicesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<ServiceDto>>> Handle(
        GetServicesQuery request,
        CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // With no active company this returns an empty success rather than a failure, unlike the
        // by-id query.
        if (company is null)
            return Result.Success<IReadOnlyList<ServiceDto>>(Array.Empty<ServiceDto>());

        var query = _context.Services
            .AsNoTracking()
            .Include(s => s.Components)
            .Where(s => s.CompanyId == company.Id && !s.IsDeleted);

        // The extra filter is composed onto the same IQueryable, so the database still runs a
        // single query.
        if (request.ActiveOnly)
            query = query.Where(s => s.IsActive);

        // Sorting happens in the database before mapping.
        var items = await query
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<ServiceDto>>(
            items.Select(ServiceDtoMapper.ToDto).ToList());
    }
}
