/*
 * Supplies account pick-lists for bank payment and receipt screens. Each handler reads the current
 * company id from TenantScope, returning its missing-company failure when none is set, then lists
 * that company's chart accounts of a single type. Only accounts that are not deleted, are active
 * and are not groups qualify, sorted by code and projected to id, code and name. Reads use
 * AsNoTracking, so the returned rows are not tracked by the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>A liability (creditor) account, for the bank-payment "Paid To" purpose.</summary>
public sealed record LiabilityAccountDto(Guid Id, string Code, string Name);

public record GetLiabilityAccountsQuery() : IRequest<Result<IReadOnlyList<LiabilityAccountDto>>>;

public sealed class GetLiabilityAccountsQueryHandler : IRequestHandler<GetLiabilityAccountsQuery, Result<IReadOnlyList<LiabilityAccountDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetLiabilityAccountsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<LiabilityAccountDto>>> Handle(GetLiabilityAccountsQuery request, CancellationToken cancellationToken)
    {
        // Unlike the reconciliation listing, a missing company here is a failure rather than an
        // empty list.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<LiabilityAccountDto>>();

        // AccountType.Liability is the only condition separating this query from the expense list;
        // a company with no matching accounts gets an empty success.
        var rows = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.IsActive && !a.IsGroup
                && a.AccountType == AccountType.Liability)
            .OrderBy(a => a.Code)
            .Select(a => new LiabilityAccountDto(a.Id, a.Code, a.Name))
            .ToListAsync(cancellationToken);
        return Result.Success<IReadOnlyList<LiabilityAccountDto>>(rows);
    }
}

/// <summary>An expense account, for the bank-receipt "Received From" purpose.</summary>
public sealed record ExpenseAccountDto(Guid Id, string Code, string Name);

public record GetExpenseAccountsQuery() : IRequest<Result<IReadOnlyList<ExpenseAccountDto>>>;

public sealed class GetExpenseAccountsQueryHandler : IRequestHandler<GetExpenseAccountsQuery, Result<IReadOnlyList<ExpenseAccountDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetExpenseAccountsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<ExpenseAccountDto>>> Handle(GetExpenseAccountsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<ExpenseAccountDto>>();

        // Same filter and ordering as the liability list, restricted to AccountType.Expense
        // instead.
        var rows = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.IsActive && !a.IsGroup
                && a.AccountType == AccountType.Expense)
            .OrderBy(a => a.Code)
            .Select(a => new ExpenseAccountDto(a.Id, a.Code, a.Name))
            .ToListAsync(cancellationToken);
        return Result.Success<IReadOnlyList<ExpenseAccountDto>>(rows);
    }
}

/// <summary>
/// Take defaults to 25 when the caller leaves it out.
/// </summary>
public record GetRecentCashbookEntriesQuery(JournalEntryType EntryType, int Take = 25) : IRequest<Result<IReadOnlyList<CashbookEntryDto>>>;
