/*
 * Answers the price-list query for the current company. The handler reads that company's undeleted
 * price lists, sorted by name, and maps each one through SalesTermsStore.ToDto, which parses the
 * JSON columns for items, customers and shop types.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>Every price list on file.</summary>
public sealed record GetPriceListsQuery : IRequest<Result<IReadOnlyList<PriceListDto>>>;

public sealed class GetPriceListsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetPriceListsQuery, Result<IReadOnlyList<PriceListDto>>>
{
    public async Task<Result<IReadOnlyList<PriceListDto>>> Handle(GetPriceListsQuery request, CancellationToken ct)
    {
        // With no company in scope, the handler returns the missing-company failure before it
        // reads the database.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PriceListDto>>();

        var lists = await db.PriceLists.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<PriceListDto>>(lists.Select(SalesTermsStore.ToDto).ToList());
    }
}
