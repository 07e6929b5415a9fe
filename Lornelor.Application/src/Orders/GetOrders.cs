/*
 * Lists and counts order documents of one kind for the current company, optionally filtered by
 * search text. Each handler first resolves the company through TenantScope and returns its failure
 * result when none is set. Both then build their query with the shared Narrow method, so a page of
 * orders and the total count use the same company, kind and search filter. The list handler also
 * loads lines, sorts and pages, while the count handler only counts.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

public record CountOrdersQuery(OrderKind Kind, string? Search = null) : IRequest<Result<int>>;

public sealed class GetOrdersQueryHandler : IRequestHandler<GetOrdersQuery, Result<IReadOnlyList<OrderDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetOrdersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<OrderDto>>> Handle(GetOrdersQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<OrderDto>>();

        // Id is the last sort key so that rows with equal date and number keep a fixed order from
        // page to page.
        var orders = await Narrow(_db.OrderDocuments.AsNoTracking().Include(o => o.Lines), companyId, request.Kind, request.Search)
            .OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Number).ThenByDescending(o => o.Id)
            .Skip(Math.Max(0, request.Skip))
            .Take(Math.Clamp(request.Take, 1, 5000))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<OrderDto>>(orders.Select(OrderMap.ToDto).ToList());
    }

    internal static IQueryable<Domain.Entities.OrderDocument> Narrow(
        IQueryable<Domain.Entities.OrderDocument> query, Guid companyId, OrderKind kind, string? search)
    {
        query = query.Where(o => o.CompanyId == companyId && o.Kind == kind);
        var term = ListFilter.Term(search);
        // The text filter is added only when ListFilter.Term returns a term; otherwise every order
        // of that kind in the company matches.
        if (term is not null)
        {
            query = query.Where(o =>
                o.Number.ToLower().Contains(term) ||
                o.PartyName.ToLower().Contains(term) ||
                (o.Reference != null && o.Reference.ToLower().Contains(term)) ||
                (o.Notes != null && o.Notes.ToLower().Contains(term)));
        }
        return query;
    }
}

public sealed class CountOrdersQueryHandler : IRequestHandler<CountOrdersQuery, Result<int>>
{
    private IApplicationDbContext _db;

    public CountOrdersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<int>> Handle(CountOrdersQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<int>();

        return Result.Success(await GetOrdersQueryHandler.Narrow(_db.OrderDocuments.AsNoTracking(), companyId, request.Kind, request.Search).CountAsync(ct));
    }
}
