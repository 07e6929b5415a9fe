/*
 * Answers two read-only banking requests through MediatR, each scoped to the active company
 * resolved by CompanyContext. The reconciliation listing filters by company and optionally by one
 * bank account, sorts newest first, caps the row count and projects each reconciliation with its
 * line count. The balance lookup first checks that the requested account is among the company's
 * loaded cash or bank accounts, then asks CashGuard for the posted balance as at the given date.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>Lists reconciliations (all, or for one bank account), newest first.</summary>
public sealed class GetBankReconciliationsQueryHandler : IRequestHandler<GetBankReconciliationsQuery, Result<IReadOnlyList<BankReconciliationSummaryDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetBankReconciliationsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<BankReconciliationSummaryDto>>> Handle(GetBankReconciliationsQuery request, CancellationToken cancellationToken)
    { var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken); if (company is null) return Result.Success<IReadOnlyList<BankReconciliationSummaryDto>>(Array.Empty<BankReconciliationSummaryDto>());
        // When no active company exists the handler above returns an empty success, not a failure.
        // Take is clamped into 1..500, so a request for 0 or -5 returns at most one row and 10000
        // returns at most 500.
        var take = Math.Clamp(request.Take, 1, 500);
        var query = _context.BankReconciliations.AsNoTracking().Where(r => r.CompanyId == company.Id);
        if (request.BankAccountId.HasValue)
        {
            // The Guid is read into a local so the query expression captures a plain value rather
            // than the nullable property.
            var accountId = request.BankAccountId.Value;
            query = query.Where(r => r.BankAccountId == accountId);
        }

        // ThenByDescending on CreatedOn breaks ties between reconciliations sharing a statement
        // date; the projection counts lines per reconciliation instead of loading them.
        var rows = await query
            .OrderByDescending(r => r.StatementDate).ThenByDescending(r => r.CreatedOn)
            .Take(take)
            .Select(r => new BankReconciliationSummaryDto(
                r.Id, r.BankAccountCode, r.BankAccountName, r.StatementDate, r.BeginningBalance,
                r.StatementEndingBalance, r.ClearedBalance, r.Status, r.ReconciledOn, r.Lines.Count))
            .ToListAsync(cancellationToken);
        return Result.Success<IReadOnlyList<BankReconciliationSummaryDto>>(rows);
    }
}

/// <summary>Gets the posted ledger balance of any cash/bank account as at a date.</summary>
public sealed record GetCashBankBalanceOnQuery(Guid AccountId, DateTime Date) : IRequest<Result<CashBankBalanceDto>>;

/// <summary>
/// Date holds the requested date with its time part dropped by the handler.
/// </summary>
public sealed record CashBankBalanceDto(Guid AccountId, DateTime Date, decimal Balance);

public sealed class GetCashBankBalanceOnQueryHandler : IRequestHandler<GetCashBankBalanceOnQuery, Result<CashBankBalanceDto>>
{
    private readonly IApplicationDbContext _context;
    public GetCashBankBalanceOnQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<CashBankBalanceDto>> Handle(GetCashBankBalanceOnQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<CashBankBalanceDto>("No active company for this account. Please sign in again.");

        var banks = await BankAccounts.LoadAsync(_context, company.Id, cancellationToken);
        // Fails when no loaded account has the requested Id; since All is true on an empty
        // sequence, a company with no cash or bank accounts also fails here.
        if (banks.Accounts.All(a => a.Id != request.AccountId))
            return Result.Failure<CashBankBalanceDto>("That is not a cash or bank account.");

        var balance = await CashGuard.BalanceOnAsync(_context, company.Id, request.AccountId, request.Date, cancellationToken);
        // A null balance from CashGuard becomes "Account not found."; otherwise the result carries
        // request.Date.Date, so 14:30 on a day is reported as midnight of that day.
        return balance is { } value
            ? Result.Success(new CashBankBalanceDto(request.AccountId, request.Date.Date, value))
            : Result.Failure<CashBankBalanceDto>("Account not found.");
    }
}
