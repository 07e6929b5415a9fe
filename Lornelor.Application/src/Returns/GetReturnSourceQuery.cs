/*
 * Looks up the source document for a return. It first resolves the current company from the tenant
 * scope and stops with the missing-company result if there is none, then passes the lookup to
 * ReturnMath for sales or purchases.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Returns;

public record GetReturnSourceQuery(ReturnKind Kind, Guid DocumentId) : IRequest<Result<ReturnSourceDto>>;

public sealed class GetReturnSourceQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetReturnSourceQuery, Result<ReturnSourceDto>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<ReturnSourceDto>> Handle(GetReturnSourceQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ReturnSourceDto>();

        // Only Sales takes the sales path; every other kind is looked up as a purchase invoice.
        return request.Kind == ReturnKind.Sales
            ? await ReturnMath.SalesSourceAsync(_context, companyId, request.DocumentId, ct)
            : await ReturnMath.PurchaseSourceAsync(_context, companyId, request.DocumentId, ct);
    }
}
