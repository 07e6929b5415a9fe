using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

/// <summary>The effective pay-component catalogue for the tenant — the company's saved list, or the defaults
/// until one is customised (so even a never-touched company has the common allowances and deductions to choose from).</summary>
public sealed record GetPayItemsQuery : IRequest<Result<IReadOnlyList<PayItem>>>;

public sealed class GetPayItemsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetPayItemsQuery, Result<IReadOnlyList<PayItem>>>
{
    public async Task<Result<IReadOnlyList<PayItem>>> Handle(GetPayItemsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<PayItem>>();
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // Returns the effective catalogue, never the raw saved list: defaults stand in for an
        // empty one and Unpaid Leave is always present, so the result is never empty.
        return Result.Success(PayItems.Of(options.Payroll));
    }
}
