/*
 * Lists one batch's non-deleted stock movements for the current company, oldest first. The handler
 * takes the company from the tenant scope and stops if none is set, then reads movements untracked
 * and maps each to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public sealed record GetBatchMovementsQuery(Guid BatchId) : IRequest<Result<IReadOnlyList<BatchMovementDto>>>;

public sealed class GetBatchMovementsQueryHandler : IRequestHandler<GetBatchMovementsQuery, Result<IReadOnlyList<BatchMovementDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetBatchMovementsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<BatchMovementDto>>> Handle(GetBatchMovementsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var c)) return TenantScope.MissingCompany<IReadOnlyList<BatchMovementDto>>();

        // CreatedOn orders movements that share a Date; the stored reference type is cast to
        // DocumentReferenceType.
        var rows = await _db.StockBatchMovements.AsNoTracking()
            .Where(m => m.CompanyId == c && m.BatchId == request.BatchId && !m.IsDeleted)
            .OrderBy(m => m.Date).ThenBy(m => m.CreatedOn)
            .Select(m => new BatchMovementDto(m.Date, m.ReferenceNumber, (DocumentReferenceType)m.ReferenceType, m.Quantity))
            .ToListAsync(ct);

        // An unknown batch yields an empty list, still returned as success.
        return Result.Success<IReadOnlyList<BatchMovementDto>>(rows);
    }
}
