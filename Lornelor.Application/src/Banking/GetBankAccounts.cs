using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// The money accounts of the active company: every cash and bank book, with
/// its current balance. Works off the same cash-and-bank detection the rest
/// of Banking uses.
/// </summary>
public record GetBankAccountsQuery : IRequest<Result<IReadOnlyList<BankAccountDto>>>;

public sealed class GetBankAccountsQueryHandler : IRequestHandler<GetBankAccountsQuery, Result<IReadOnlyList<BankAccountDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetBankAccountsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<BankAccountDto>>> Handle(GetBankAccountsQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // With no active company this returns success with an empty list, not a failure like the
        // commands do.
        if (company is null)
        {
            return Result.Success((IReadOnlyList<BankAccountDto>)Array.Empty<BankAccountDto>());
        }

        var cashAndBank = await BankAccounts.LoadAsync(_context, company.Id, cancellationToken);

        // The balance is the stored CurrentBalance, not recomputed here. Whether an account counts
        // as cash is decided by the loaded set, not by the account alone.
        var dtos = cashAndBank.Accounts
            .Select(a => new BankAccountDto(a.Id, a.Code, a.Name, a.CurrentBalance, cashAndBank.IsCash(a)))
            .ToList();

        return Result.Success((IReadOnlyList<BankAccountDto>)dtos);
    }
}
