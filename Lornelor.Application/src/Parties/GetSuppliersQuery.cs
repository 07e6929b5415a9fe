using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Takes no parameters; the company comes from the caller's active company context.
/// </summary>
public record GetSuppliersQuery() : IRequest<Result<IReadOnlyList<PartyDto>>>;

public sealed class GetSuppliersQueryHandler : IRequestHandler<GetSuppliersQuery, Result<IReadOnlyList<PartyDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSuppliersQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /*
        SECURITY: the loaded rows are scoped to the caller's active company via an EXPLICIT
        `s.CompanyId == company.Id` predicate, together with `!s.IsDeleted`.
        If there is no active company we deliberately return an empty set rather than leaking every
        company's suppliers.
    */
    public async Task<Result<IReadOnlyList<PartyDto>>> Handle(GetSuppliersQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Success<IReadOnlyList<PartyDto>>(Array.Empty<PartyDto>());

        // Read-only projection, so change tracking is skipped. Rows with equal names have no
        // guaranteed order. The sub-customer fields stay null for suppliers.
        var suppliers = await _context.Suppliers
            .AsNoTracking()
            .Where(s => s.CompanyId == company.Id && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new PartyDto(s.Id, s.Code, s.Name, s.Phone, s.Email, s.CreditLimit, s.OutstandingBalance, s.IsActive, s.PrintName)
            {                
                IsBlocked = s.IsBlocked
            })
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<PartyDto>>(suppliers);
    }
}
