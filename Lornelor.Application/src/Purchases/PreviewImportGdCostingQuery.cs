/*
 * Previews an import GD's costing without saving anything. The handler resolves the current
 * company, loads that company's levy rates, and checks the GD input against them. Only if the
 * check passes does it compute the costing and map it to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// Compute an import GD's landed cost + levy split live, with nothing saved.
public sealed record PreviewImportGdCostingQuery(ImportGdInput Gd) : IRequest<Result<ImportGdCostingDto>>;

public sealed class PreviewImportGdCostingQueryHandler : IRequestHandler<PreviewImportGdCostingQuery, Result<ImportGdCostingDto>>
{
    private readonly IApplicationDbContext _db;
    public PreviewImportGdCostingQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<ImportGdCostingDto>> Handle(PreviewImportGdCostingQuery request, CancellationToken ct)
    {
        // With no company in scope, the missing-company failure is returned before any database
        // read.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ImportGdCostingDto>();

        var levyRates = await ImportGdCosting.LevyTypesAsync(_db, companyId, ct);
        var gdError = ImportGdCosting.Check(request.Gd, levyRates);
        // A non-null error from Check ends the request as a failure, and nothing is computed.
        if (gdError is not null) return Result.Failure<ImportGdCostingDto>(gdError);

        // Compute gets the same levy rates that Check just accepted.
        var computed = ImportGdCosting.Compute(request.Gd, levyRates);
        return Result.Success(await ImportGdCosting.ToDtoAsync(_db, companyId, request.Gd, computed, ct));
    }
}
