/*
 * Loads one supplier for the current tenant and maps it to a SupplierDetailDto, or fails when the
 * company or the supplier is missing.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

public sealed class GetSupplierByIdQueryHandler(IApplicationDbContext context) : IRequestHandler<GetSupplierByIdQuery, Result<SupplierDetailDto>>
{
    public async Task<Result<SupplierDetailDto>> Handle(GetSupplierByIdQuery request, CancellationToken cancellationToken)
    {
        // Without a company Id from TenantScope the handler stops before any query and returns
        // TenantScope's missing-company result.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<SupplierDetailDto>();

        // The query filters on Id, company and IsDeleted, so a soft-deleted supplier or one from
        // another company gives the same not-found failure.
        var entity = await context.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted, cancellationToken);
        // StampOf comes from UpdateSupplierCommandHandler, so the detail carries that handler's
        // stamp of the entity.
        return entity is null
            ? Result.Failure<SupplierDetailDto>("Supplier not found.")
            : Result.Success(new SupplierDetailDto(
                entity.Id, entity.Code, entity.Name,
                entity.Phone, entity.Email, entity.Address,
                entity.CreditLimit, entity.OutstandingBalance, entity.IsActive,
                entity.NTNCNIC, entity.Province,
                entity.RegistrationType, entity.SalesTaxRegistrationNo, entity.Cnic, entity.City,
                entity.WithholdingSection, entity.WithholdingExemption,
                UpdateSupplierCommandHandler.StampOf(entity), entity.PrintName));
    }
}

public record GetSupplierByIdQuery(Guid Id) : IRequest<Result<SupplierDetailDto>>;
