/*
 * Handles a MediatR query that loads one account of the company in the current tenant scope and
 * returns its code, name, contact and tax details, and opening balance. The handler first resolves
 * the company id, then reads the non-deleted account row without change tracking, then asks
 * OpeningBalances for that account's figure. The first two steps can each end early with a failure
 * result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Retrieves a single account of the current company: its catalogue row, the
/// account master (contact/tax details) and its opening balance.
/// </summary>
public record GetAccountMasterQuery(Guid AccountId) : IRequest<Result<AccountMasterDto>>;

public record AccountMasterDto(
    Guid Id,
    string Code,
    string Name,
    AccountMasterDetails Details,
    decimal OpeningBalance);

public sealed class GetAccountMasterQueryHandler
    : IRequestHandler<GetAccountMasterQuery, Result<AccountMasterDto>>
{
    private readonly IApplicationDbContext _context;

    public GetAccountMasterQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<AccountMasterDto>> Handle(
        GetAccountMasterQuery request,
        CancellationToken cancellationToken)
    {
        // Without a company in scope no database query runs, and the failure comes from
        // TenantScope.MissingCompany.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<AccountMasterDto>();
        }

        // Matching on company id as well as account id means an id from another company, or a
        // soft-deleted row, reads as not found.
        var account = await _context.ChartOfAccounts
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.Id == request.AccountId && x.CompanyId == companyId && !x.IsDeleted,
                cancellationToken);

        if (account is null)
        {
            return Result.Failure<AccountMasterDto>("Account not found.");
        }

        // The helper returns a lookup keyed by account id, and GetValueOrDefault yields 0 when
        // this account has no opening balance entry.
        var opening = (await OpeningBalances.ForAccountsAsync(
                _context, companyId, cancellationToken, account.Id))
            .GetValueOrDefault(account.Id);

        return Result.Success(new AccountMasterDto(
            account.Id,
            account.Code,
            account.Name,
            new AccountMasterDetails(
                account.Alias,
                account.PrintName,
                account.Address,
                account.City,
                account.Country,
                account.Phone,
                account.Mobile,
                account.Email,
                account.ContactPerson,
                account.Ntn,
                account.Strn),
            opening));
    }
}
