using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Antal verifikat som matchar den aktuella filtreringen.
/// Speglar <see cref="GetVouchersQuery"/> men pagar inte (man vill se <i>hela</i>
/// mängden), så filtreringen i <c>Narrow</c> räknas lika som raderna.
/// </summary>
public record CountVouchersQuery(
    VoucherKind Kind,
    string? Search = null,
    ListFilter? Filters = null,
    VoucherKind? AlsoKind = null)
    : IRequest<Result<int>>;

public sealed class CountVouchersQueryHandler : IRequestHandler<CountVouchersQuery, Result<int>>
{
    private readonly IApplicationDbContext _context;
    public CountVouchersQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<int>> Handle(CountVouchersQuery request, CancellationToken cancellationToken)
    {
        // With no company in scope, return the missing-company failure before any query is built.
        if (!TenantScope.TryGetCompanyId(out var cid))
            return TenantScope.MissingCompany<int>();

        // Reuses the list's own Narrow so both apply the same filters; no Skip or Take here, so
        // paging never shrinks the total.
        var query = GetVouchersQueryHandler.Narrow(
            _context,
            _context.Vouchers.AsNoTracking(),
            cid,
            request.Kind,
            request.AlsoKind,
            request.Search,
            request.Filters);

        // An empty match counts as 0, a success rather than a failure.
        return Result.Success(await query.CountAsync(cancellationToken));
    }
}
