/*
 * Returns the current company's exchange differences as of a date. Rates are resolved first and
 * then passed to the computation. The posting command makes the same two calls in the same order,
 * so the rows shown here match what would be booked.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Currencies;

public sealed record GetExchangeDifferencesQuery(
    DateTime AsOf,
    IReadOnlyDictionary<string, decimal>? Rates = null) : IRequest<Result<IReadOnlyList<ExchangeDifferenceRow>>>;

public sealed class GetExchangeDifferencesQueryHandler : IRequestHandler<GetExchangeDifferencesQuery, Result<IReadOnlyList<ExchangeDifferenceRow>>>
{
    private readonly IApplicationDbContext _db;
    public GetExchangeDifferencesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<ExchangeDifferenceRow>>> Handle(GetExchangeDifferencesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ExchangeDifferenceRow>>();

        // The optional override rates are passed through unchanged, null included. ComputeAsync
        // needs the resolved rates, so this call must come first.
        var rates = await ExchangeDifferences.RatesAsync(_db, companyId, request.Rates, ct);
        var rows = await ExchangeDifferences.ComputeAsync(_db, companyId, request.AsOf, rates, ct);
        return Result.Success<IReadOnlyList<ExchangeDifferenceRow>>(rows);
    }
}
