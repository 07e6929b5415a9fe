// The second copy that stood in BankAccounting.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Abstractions;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
namespace Lornelor.Application.Features.Banking;

public record ExpenseAccountDto(Guid Id, string Code, string Name);

public record GetExpenseAccountsQuery() : IRequest<Result<List<ExpenseAccountDto>>>;

public class GetExpenseAccountsHandler : IRequestHandler<GetExpenseAccountsQuery, Result<List<ExpenseAccountDto>>>
{
    private readonly IAppDbContext _db;
    public GetExpenseAccountsHandler(IAppDbContext db) => _db = db;

    public async Task<Result<List<ExpenseAccountDto>>> Handle(GetExpenseAccountsQuery request, CancellationToken ct)
    {
        var list = await _db.Accounts
            .Where(a => a.AccountType == AccountType.Expense)
            .OrderBy(a => a.Code)
            .Select(a => new ExpenseAccountDto(a.Id, a.Code, a.Name))
            .ToListAsync(ct);
        return Result<List<ExpenseAccountDto>>.Ok(list);
    }
}

