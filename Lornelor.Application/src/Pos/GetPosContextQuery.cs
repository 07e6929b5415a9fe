/*
 * Builds the point-of-sale context for the active company: it looks up the company, then a
 * warehouse for that company's Id, then loads the company's options. Each lookup that returns null
 * ends the request with a failure message, so the options are read only once both exist. The
 * result carries the warehouse Id, the tax rate to apply and the invoice rounding flag.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

public record GetPosContextQuery : IRequest<Result<PosContextDto>>;

public sealed class GetPosContextQueryHandler : IRequestHandler<GetPosContextQuery, Result<PosContextDto>>
{
    private readonly IApplicationDbContext _context;

    public GetPosContextQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<PosContextDto>> Handle(GetPosContextQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<PosContextDto>("Company setup is required.");

        var warehouse = await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, cancellationToken);
        if (warehouse is null)
            return Result.Failure<PosContextDto>("No warehouse configured. Add a warehouse in Lists › Warehouses.");

        var opts = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        // The tax rate applies only when the Taxes feature is on; with a rate of 17 and the
        // feature off, the POS gets 0.
        var taxPercent = opts.Features.Taxes ? company.SalesTaxRatePercent : 0m;
        // Argument order matches PosContextDto: warehouse Id, tax percent, then whether totals
        // round to the rupee.
        return Result.Success(new PosContextDto(warehouse.Id, taxPercent, opts.Invoice.RoundTotalToRupee));
    }
}
