/*
 * Handles the MediatR query for the next customer code by finding the active company, loading its
 * options, and asking PartyCodes for a code only when automatic customer codes are switched on.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Parties;

public sealed class GetNextCustomerCodeQueryHandler(
    IApplicationDbContext context
) : IRequestHandler<GetNextCustomerCodeQuery, Result<string>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<string>> Handle(GetNextCustomerCodeQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // With no active company there is no company Id for the lookups below, so the fixed
        // literal is returned.
        if (company is null) return Result.Success("CUST-0001");

        var opts = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        return opts.Features.AutoCustomerCodes
            ? Result.Success(await PartyCodes.NextAsync(_context, company.Id, isCustomer: true, cancellationToken))
            : Result.Success(string.Empty);
    }
}
