/*
 * Builds a name-sorted list of label rows, each with name, address, a combined place line and
 * phone, for the current company's active, non-deleted parties that have an address. The query's
 * flag chooses customers when true and suppliers otherwise. Both branches filter and project in
 * the database, then build the place text and sort in memory.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Reporting;

public sealed record PartyLabelDto(string Name, string Address, string Place, string Phone);

public sealed record GetPartyLabelsQuery(bool Customers) : IRequest<Result<IReadOnlyList<PartyLabelDto>>>;

public sealed class GetPartyLabelsQueryHandler : IRequestHandler<GetPartyLabelsQuery, Result<IReadOnlyList<PartyLabelDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetPartyLabelsQueryHandler(IApplicationDbContext db) => _db = db;

    internal static string? Place(string? city, string? province)
    {
        // Joins city and province with ", " and skips blank parts, so ("Lahore", " ") gives
        // "Lahore" and two blanks give null.
        var place = string.Join(", ", new[] { city, province }.Where(p => !string.IsNullOrWhiteSpace(p)));
        return place.Length == 0 ? null : place;
    }

    public async Task<Result<IReadOnlyList<PartyLabelDto>>> Handle(GetPartyLabelsQuery request, CancellationToken ct)
    {
        // Without a company id in scope, it returns a failure result and does no query.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PartyLabelDto>>();
        if (request.Customers)
        {
            // The projection fetches only the label columns, and the printed name takes the place
            // of the name when it is set.
            var rows = await _db.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive && c.Address != null && c.Address != "")
                .Select(c => new { Name = c.PrintName ?? c.Name, c.Address, c.City, c.Province, c.Phone })
                .ToListAsync(ct);
            var mapped = rows.Select(c => new PartyLabelDto(c.Name, c.Address!, Place(c.City, c.Province)!, c.Phone));
            // The database filter only excludes empty text, so whitespace-only addresses are
            // dropped here before the case-insensitive ordinal sort.
            return Result.Success<IReadOnlyList<PartyLabelDto>>(mapped.Where(l => !string.IsNullOrWhiteSpace(l.Address)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList());
        }
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.IsActive && s.Address != null && s.Address != "")
            .Select(s => new { s.Name, s.Address, s.City, s.Province, s.Phone })
            .ToListAsync(ct);
        var all = suppliers.Select(s => new PartyLabelDto(s.Name, s.Address!, Place(s.City, s.Province)!, s.Phone));
        return Result.Success<IReadOnlyList<PartyLabelDto>>(all.Where(l => !string.IsNullOrWhiteSpace(l.Address)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }
}
