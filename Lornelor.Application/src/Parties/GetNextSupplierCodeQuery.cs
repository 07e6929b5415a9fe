/*
 * Declares the next-supplier-code query and a handler that follows the customer path: the active
 * company, then its options, then PartyCodes with isCustomer false when automatic supplier codes
 * are on.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Parties;

public record GetNextSupplierCodeQuery : IRequest<Result<string>>;

public sealed class GetNextSupplierCodeQueryHandler(IApplicationDbContext context) : IRequestHandler<GetNextSupplierCodeQuery, Result<string>>
{
    public async Task<Result<string>> Handle(GetNextSupplierCodeQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null) return Result.Success("SUP-0001");
        var opts = await CompanyOptions.LoadAsync(context, company.Id, cancellationToken);
        // When the feature is off the result still succeeds, but it carries an empty string
        // instead of a generated code.
        return opts.Features.AutoSupplierCodes
            ? Result.Success(await PartyCodes.NextAsync(context, company.Id,
                isCustomer: false, cancellationToken))
            : Result.Success(string.Empty);
    }
}
