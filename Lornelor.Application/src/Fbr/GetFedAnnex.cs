using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Fbr;

/// <summary>FED for a month -- sales tax return Annex-E. The posting's read-back:
/// the lines come from the invoices whether the month is posted or not.</summary>
public sealed record GetFedAnnexQuery(DateTime Month) : IRequest<Result<FedAnnexDto>>;

/// <inheritdoc cref="GetFedAnnexQuery"/>
public sealed class GetFedAnnexQueryHandler : IRequestHandler<GetFedAnnexQuery, Result<FedAnnexDto>>
{
    private readonly IApplicationDbContext _db;

    /// <summary>Initializes a new instance.</summary>
    public GetFedAnnexQueryHandler(IApplicationDbContext db) => _db = db;

    /// <inheritdoc />
    public async Task<Result<FedAnnexDto>> Handle(GetFedAnnexQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<FedAnnexDto>();

        // The day and time of request.Month are dropped, so any date within a month asks for that
        // month and gives the same settings key.
        var month = new DateTime(request.Month.Year, request.Month.Month, 1);
        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);

        // No year filter: a month's FED is a month's FED, open or closed.
        Guid? posted = options.FedPostings.Months?.GetValueOrDefault(FedAnnexWork.Key(month));
        // A stored Guid.Empty counts as unposted and is reported as null, the same as a month with
        // no key.
        return Result.Success(new FedAnnexDto(
            month,
            await FedAnnexWork.LinesAsync(_db, companyId, month, ct),
            posted is { } id && id != Guid.Empty ? id : (Guid?)null));
    }
}
