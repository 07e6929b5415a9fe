using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Principal-side claim document list, optionally scoped to one supplier and
/// to open work. Ordered newest-first so the principal's working list opens
/// with what needs attention.
/// </summary>
public sealed record GetPrincipalClaimsQuery(
    Guid? SupplierId = null,
    bool OpenOnly = false) : IRequest<Result<IReadOnlyList<PrincipalClaimDto>>>;

/// <summary>Supplier name travels with each claim — the UI never pairs ids by hand.</summary>
public sealed class GetPrincipalClaimsQueryHandler
    : IRequestHandler<GetPrincipalClaimsQuery, Result<IReadOnlyList<PrincipalClaimDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetPrincipalClaimsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<PrincipalClaimDto>>> Handle(
        GetPrincipalClaimsQuery request, CancellationToken ct)
    {
        // Without a company in scope nothing is queried; the tenant failure result is returned
        // instead.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PrincipalClaimDto>>();

        var query = _db.PrincipalClaims.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted);

        // A null SupplierId lists claims for every supplier.
        if (request.SupplierId is { } s)
            query = query.Where(c => c.SupplierId == s);
        // Open means Submitted or UnderReview; every other status is left out.
        if (request.OpenOnly)
            query = query.Where(c => c.Status == PrincipalClaimStatus.Submitted
                                 || c.Status == PrincipalClaimStatus.UnderReview);

        // Number breaks ties between claims of the same date so the order is stable; at most 3000
        // claims return, and the oldest fall away first.
        var claims = await query.OrderByDescending(c => c.Date)
            .ThenByDescending(c => c.Number).Take(3000).ToListAsync(ct);

        // Narrow name lookup over just the supplier ids present — bounded and
        // navigation-free.
        var ids = claims.Select(c => c.SupplierId).Distinct().ToList();
        var names = await _db.Suppliers.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // A supplier id with no matching row yields an empty name rather than a failure.
        return Result.Success<IReadOnlyList<PrincipalClaimDto>>(claims.Select(c =>
            new PrincipalClaimDto(
                c.Id, c.Number, c.Date, c.SupplierId,
                names.GetValueOrDefault(c.SupplierId) ?? "",
                c.Kind, c.PeriodFrom, c.PeriodTo, c.Amount, c.AcceptedAmount,
                c.SettledAmount, c.Reference, c.Description, c.Status,
                c.SettledOn, c.DebitNoteNumber)).ToList());
    }
}
