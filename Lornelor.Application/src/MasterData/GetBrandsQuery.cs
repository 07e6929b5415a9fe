/*
 * Lists a company's brands for the Brands page. The handler resolves the active company, reads
 * that company's brands without change tracking, sorts them by name, and projects each one to
 * NamedEntityDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Read-only listing for the Brands page.
/// </summary>
public record GetBrandsQuery : IRequest<Result<IReadOnlyList<NamedEntityDto>>>;


public sealed class GetBrandsQueryHandler
    : IRequestHandler<GetBrandsQuery, Result<IReadOnlyList<NamedEntityDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetBrandsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<NamedEntityDto>>> Handle(
        GetBrandsQuery      request,
        CancellationToken   cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(
            _context, cancellationToken);

        // If there is no active company, the query returns an empty success rather than a failure,
        // so the page simply shows no rows.
        if (company is null)
            return Result.Success<IReadOnlyList<NamedEntityDto>>(
                Array.Empty<NamedEntityDto>());

        // Soft-deleted brands are left out, but inactive ones stay in; IsActive carries through to
        // the DTO's status label.
        var brands = await _context.Brands
            .AsNoTracking()
            .Where(b =>
                b.CompanyId == company.Id &&
                !b.IsDeleted)
            .OrderBy(b => b.Name)
            .Select(b => new NamedEntityDto(b.Id, b.Name, b.Description, b.IsActive))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<NamedEntityDto>>(brands);
    }
}
