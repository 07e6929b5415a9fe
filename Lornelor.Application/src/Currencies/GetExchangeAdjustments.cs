/*
 * Lists a company's non-deleted exchange adjustments dated within a day range, newest first, each
 * with its supplier's name. The tenant check comes first, then the adjustments are loaded, then
 * the supplier names for those rows are fetched in a single query, and the ordering and mapping to
 * DTOs happen in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Currencies;

public sealed record GetExchangeAdjustmentsQuery(DateTime From, DateTime To)
    : IRequest<Result<IReadOnlyList<ExchangeAdjustmentDto>>>;

public sealed class GetExchangeAdjustmentsQueryHandler
    : IRequestHandler<GetExchangeAdjustmentsQuery, Result<IReadOnlyList<ExchangeAdjustmentDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetExchangeAdjustmentsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<ExchangeAdjustmentDto>>> Handle(GetExchangeAdjustmentsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ExchangeAdjustmentDto>>();

        // Both bounds are truncated to midnight and compared inclusively, so any time of day on
        // the request is ignored.
        var from = request.From.Date;
        var to = request.To.Date;

        var rows = await _db.ExchangeAdjustments.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted
                        && a.AdjustmentDate >= from && a.AdjustmentDate <= to)
            .ToListAsync(ct);

        // Names for the distinct supplier ids are fetched in one query rather than one query per
        // row.
        var ids = rows.Select(a => a.SupplierId).Distinct().ToList();
        var names = await _db.Suppliers.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var result = rows
            .OrderByDescending(a => a.AdjustmentDate).ThenByDescending(a => a.DocumentNumber)
            .Select(a => new ExchangeAdjustmentDto(a.Id, a.DocumentNumber, a.AdjustmentDate,
                names.GetValueOrDefault(a.SupplierId, ""), a.Currency, a.Rate,
                a.ForeignBalance, a.Amount, a.IsRealised))
            .ToList();

        return Result.Success<IReadOnlyList<ExchangeAdjustmentDto>>(result);
    }
}
