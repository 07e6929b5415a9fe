/*
 * Builds a profit and loss report for the active company. It has one line per non-deleted,
 * non-group income, expense or contra account, ordered by code, and ends with a net profit line.
 * When From or To is given, amounts come from PeriodBalances; otherwise they come from each
 * account's CurrentBalance. Contra amounts are negated before they are shown or summed.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

public record GetProfitAndLossQuery(DateTime? From = null, DateTime? To = null)
    : IRequest<Result<IReadOnlyList<FinancialReportLineDto>>>;

public sealed class GetProfitAndLossQueryHandler
    : IRequestHandler<GetProfitAndLossQuery, Result<IReadOnlyList<FinancialReportLineDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetProfitAndLossQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<FinancialReportLineDto>>> Handle(GetProfitAndLossQuery request, CancellationToken cancellationToken)
    {
        Lornelor.Domain.Entities.Company? company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // When there is no active company, the result is a successful empty report rather than a
        // failure.
        if (company is null) return Result.Success<IReadOnlyList<FinancialReportLineDto>>(Array.Empty<FinancialReportLineDto>());

        var accounts = await _context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted && !a.IsGroup &&
                        (a.AccountType == AccountType.Income || a.AccountType == AccountType.Expense ||
                         a.AccountType == AccountType.ContraIncome || a.AccountType == AccountType.ContraExpense))
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        // With a period the lines come from the balances in that range; without one,
        // they are the standing balances.
        PeriodBalances? period = (request.From is not null || request.To is not null)
            ? await PeriodBalances.LoadAsync(_context, company.Id, request.From, request.To, cancellationToken, leaveOutClosing: true)
            : null;

        // A contra account (purchase returns, sales returns) is taken off its family's total.
        decimal Of(ChartOfAccount a) => (a.AccountType is AccountType.ContraIncome or AccountType.ContraExpense ? -1 : 1) * (period?.Of(a) ?? a.CurrentBalance);

        var lines = accounts.Select(a => new FinancialReportLineDto(a.Code + " - " + a.Name, Of(a))).ToList();

        // Totals are grouped by ChartRules.ClassOf rather than the raw type, so each contra
        // account counts, already negated, in whatever class ClassOf returns for it. For example,
        // if ContraIncome maps to Income, sales of 1000 and returns of 200 give income of 800;
        // with expenses of 500 the net line is 300.
        decimal totalIncome = accounts.Where(a => ChartRules.ClassOf(a.AccountType) == AccountType.Income).Sum(Of);
        decimal totalExpenses = accounts.Where(a => ChartRules.ClassOf(a.AccountType) == AccountType.Expense).Sum(Of);

        // The net line is appended after every account line, so it always comes last.
        lines.Add(new FinancialReportLineDto("Net Profit / Loss", totalIncome - totalExpenses));

        return Result.Success<IReadOnlyList<FinancialReportLineDto>>(lines);
    }
}
