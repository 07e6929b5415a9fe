/*
 * Checks an import sheet and reports what would happen to each row. The handler first needs a
 * current company and a sheet with both headers and rows; otherwise it returns a failure. It then
 * builds an import planner from the context, company, kind, existing records and the two optional
 * services. The planner's result is returned as the check view for the requested kind.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Import;

public record CheckImportQuery(ImportKind Kind, ImportSheet Sheet, ExistingRecords Existing)
    : IRequest<Result<ImportCheckResult>>;

public sealed class CheckImportQueryHandler(IApplicationDbContext context, IBuyerTaxCheck? buyerTax = null,
        IFbrHsUnits? hsUnits = null)
    : IRequestHandler<CheckImportQuery, Result<ImportCheckResult>>
{
    public async Task<Result<ImportCheckResult>> Handle(CheckImportQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ImportCheckResult>();
        if (request.Sheet?.Headers == null || request.Sheet.Rows == null)
            return Result.Failure<ImportCheckResult>("Choose a sheet to import.");
        // The optional tax and unit services may be null here and are passed to the planner
        // unchanged.
        var plan = await new ImportPlanner(context, companyId, request.Kind, request.Existing, buyerTax, hsUnits)
            .PlanAsync(request.Sheet, cancellationToken);
        return Result.Success(plan.ToCheck(request.Kind));
    }
}
