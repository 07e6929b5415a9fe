/*
 * Builds balance-sheet lines for the active company. Each leaf, non-deleted asset, contra-asset,
 * liability or equity account becomes one label-and-amount line, in code order. Amounts come from
 * balances as of a requested date, or else from the stored current balance.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public record GetBalanceSheetQuery(DateTime? AsOf = null)
    : IRequest<Result<IReadOnlyList<FinancialReportLineDto>>>;

public sealed class GetBalanceSheetQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetBalanceSheetQuery, Result<IReadOnlyList<FinancialReportLineDto>>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<IReadOnlyList<FinancialReportLineDto>>> Handle(GetBalanceSheetQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // Without an active company the report is an empty list, not a failure.
        if (company == null) return Result.Success<IReadOnlyList<FinancialReportLineDto>>(Array.Empty<FinancialReportLineDto>());

        var accounts = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted && !a.IsGroup &&
                (a.AccountType == AccountType.Asset || a.AccountType == AccountType.ContraAsset ||
                 a.AccountType == AccountType.Liability || a.AccountType == AccountType.Equity))
            .OrderBy(a => a.Code).ToListAsync(cancellationToken);

        // Dated balances load only when a date is given; otherwise asOf stays null and every line
        // uses CurrentBalance.
        var asOf = request.AsOf != null
            ? await PeriodBalances.LoadAsync(_context, company.Id, null, request.AsOf, cancellationToken)
            : null;

        // Contra-asset amounts are negated so they reduce assets: a balance of 500 shows as -500
        // under an "Asset (less):" label. Other lines are labelled with their type, such as
        // "Liability: name".
        return Result.Success<IReadOnlyList<FinancialReportLineDto>>(accounts.Select(a => a.AccountType == AccountType.ContraAsset
            ? new FinancialReportLineDto("Asset (less): " + a.Name, -(asOf?.Of(a) ?? a.CurrentBalance))
            : new FinancialReportLineDto($"{a.AccountType}: {a.Name}", asOf?.Of(a) ?? a.CurrentBalance)
        ).ToList());
    }
}
