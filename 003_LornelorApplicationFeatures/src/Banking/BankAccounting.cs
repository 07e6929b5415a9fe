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

public record AddExpenseAccountCommand(string Name) : IRequest<Result<ExpenseAccountDto>>;

public class AddExpenseAccountValidator : FluentValidation.AbstractValidator<AddExpenseAccountCommand>
{
    /// <summary>
    /// Only rejects an empty name; the handler trims it before use.
    /// </summary>
    public AddExpenseAccountValidator() => RuleFor(x => x.Name).NotEmpty();
}

public class AddExpenseAccountHandler : IRequestHandler<AddExpenseAccountCommand, Result<ExpenseAccountDto>>
{
    private readonly IAppDbContext _db;
    public AddExpenseAccountHandler(IAppDbContext db) => _db = db;

    public async Task<Result<ExpenseAccountDto>> Handle(AddExpenseAccountCommand request, CancellationToken ct)
    {
        var name = request.Name.Trim();
        // The match is case-insensitive on the trimmed name. An existing expense account with that
        // name is returned instead of adding a duplicate, so repeating the command is harmless.
        var existing = await _db.Accounts.FirstOrDefaultAsync(a =>
            a.AccountType == AccountType.Expense && a.Name.ToLower() == name.ToLower(), ct);
        if (existing is not null)
            return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(existing.Id, existing.Code, existing.Name));

        // next free 5xxx-series number
        var last = await _db.Accounts.AsNoTracking()
            .Where(a => a.AccountType == AccountType.Expense)
            .Select(a => a.Code).ToListAsync(ct);
        // With no expense accounts the maximum is 4999, so the first code is 5000. With codes 5000
        // and 5003 the next is 5004, and gaps are never reused.
        var max = last.Select(c => Lornelor.Domain.NumberParsing.ParseInt(c, 4999)).DefaultIfEmpty(4999).Max();
        // The code comes from the highest existing code, so two concurrent adds can both compute
        // the same value.
        var acc = new Account { Code = (max + 1).ToString(), Name = name, AccountType = AccountType.Expense, IsIncome = false };
        _db.Accounts.Add(acc);
        await _db.SaveChangesAsync(ct);
        return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(acc.Id, acc.Code, acc.Name));
    }
}
