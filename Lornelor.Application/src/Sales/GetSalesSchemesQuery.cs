/*
 * Lists a company's non-deleted sales schemes, ordered by name, each paired with the name of the
 * product it refers to. The handler takes the company from the tenant scope and loads the schemes.
 * It then fetches the names of all referenced products in one query and maps each scheme with
 * SalesTermsStore.ToDto.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>Sales schemes, named, with the item each one is about.</summary>
public sealed record GetSalesSchemesQuery()
    : IRequest<Result<IReadOnlyList<SalesSchemeDto>>>;

public sealed class GetSalesSchemesQueryHandler
    : IRequestHandler<GetSalesSchemesQuery, Result<IReadOnlyList<SalesSchemeDto>>>
{
    private IApplicationDbContext _db;

    public GetSalesSchemesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<SalesSchemeDto>>> Handle(GetSalesSchemesQuery request, CancellationToken ct)
    {
        // With no company in scope it returns the missing-company failure before any database
        // query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<SalesSchemeDto>>();

        var schemes = await _db.SalesSchemes.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

        // The item name, looked up in the one batch.
        var ids = schemes.Where(s => s.ProductId is not null)
            .Select(s => s.ProductId!.Value).ToList();
        // This is one query for every referenced id, and an id with no product row is simply
        // absent from the dictionary.
        var names = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // A scheme without a ProductId and one whose product was not found both pass null as the
        // name to ToDto.
        return Result.Success<IReadOnlyList<SalesSchemeDto>>(schemes
            .Select(s => SalesTermsStore.ToDto(
                s, s.ProductId is { } id ? names.GetValueOrDefault(id) : null))
            .ToList());
    }
}
