/*
 * Returns one service of the current company, with its components, as a ServiceDto. It reads
 * without change tracking. A missing company gives TenantScope's MissingCompany failure. An id
 * that does not exist, belongs to another company or is soft-deleted gives "Service not found."
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Services;

public sealed class GetServiceByIdQueryHandler : IRequestHandler<GetServiceByIdQuery, Result<ServiceDto>>
{
    private readonly IApplicationDbContext _context;

    public GetServiceByIdQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<ServiceDto>> Handle(GetServiceByIdQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ServiceDto>();

        // Include is required because ServiceDtoMapper reads Components.
        var entity = await _context.Services
            .AsNoTracking()
            .Include(s => s.Components)
            .FirstOrDefaultAsync(
                s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted,
                cancellationToken);

        if (entity is null)
            return Result.Failure<ServiceDto>("Service not found.");

        return Result.Success(ServiceDtoMapper.ToDto(entity));
    }
}
