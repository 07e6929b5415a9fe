/*
 * Returns the accounting period that contains today's local date for the company in scope,
 * together with the books-lock date. When no company id is available it returns the
 * missing-company failure before any database read; otherwise it adds the period's display name to
 * the result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

public record GetAccountingPeriodQuery : IRequest<Result<AccountingPeriodDto>>;

public sealed class GetAccountingPeriodQueryHandler : IRequestHandler<GetAccountingPeriodQuery, Result<AccountingPeriodDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetAccountingPeriodQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime) =>
        (_context, _dateTime) = (context, dateTime);

    public async Task<Result<AccountingPeriodDto>> Handle(GetAccountingPeriodQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AccountingPeriodDto>();

        var (start, end) = await AccountingPeriod.CurrentAsync(_context, companyId, _dateTime.LocalNow.Date, cancellationToken);
        // ClosedUntil stays null when no lock date comes back, which the DTO treats as books not
        // closed.
        var closedUntil = await BooksLock.LockedUntilAsync(_context, companyId, cancellationToken);
        return Result.Success(new AccountingPeriodDto(start, end, AccountingPeriod.Name(start, end), closedUntil));
    }
}
