/*
 * Finds or creates an expense account in the current company's chart of accounts. The validator
 * requires a non-empty name. The handler first looks for a live expense account with the same
 * name, ignoring case. If none exists, it builds a new account with a code suggested from the
 * company's existing codes and places it under the group coded 6101. It saves the account and
 * returns its id, code and name.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
namespace Lornelor.Application.Features.Banking;

public record AddExpenseAccountCommand(string Name) : IRequest<Result<ExpenseAccountDto>>;

public class AddExpenseAccountValidator : FluentValidation.AbstractValidator<AddExpenseAccountCommand>
{
    public AddExpenseAccountValidator() => RuleFor(x => x.Name).NotEmpty();
}

public class AddExpenseAccountHandler : IRequestHandler<AddExpenseAccountCommand, Result<ExpenseAccountDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    public AddExpenseAccountHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
        => (_db, _currentUser, _device) = (db, currentUser, device);

    public async Task<Result<ExpenseAccountDto>> Handle(AddExpenseAccountCommand request, CancellationToken ct)
    {
        // The trimmed name is used both for the duplicate lookup and as the stored name, so " Rent
        // " and "rent" resolve to the same account.
        var name = request.Name.Trim();
        // Without a company in scope, the handler returns the MissingCompany failure before
        // touching the database.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ExpenseAccountDto>();
        // The match ignores case by lowering both sides. Only non-deleted Expense accounts count,
        // so a deleted account or an asset with the same name does not block a new one.
        var existing = await _db.ChartOfAccounts.FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted &&
            a.AccountType == AccountType.Expense && a.Name.ToLower() == name.ToLower(), ct);
        // Returning the existing account as success makes repeated adds of the same name
        // idempotent.
        if (existing is not null)
            return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(existing.Id, existing.Code, existing.Name));

        // next free code under Administrative Expenses (6101), as a bank account takes one under 1102
        var group = await _db.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted && a.Code == "6101", ct);
        // This reads every code in the company, deleted accounts included, so their codes are also
        // visible to the suggestion.
        var last = await _db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId)
            .Select(a => a.Code).ToListAsync(ct);
        // The code comes from the codes already there, so two concurrent adds can both compute
        // the same value.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username ?? string.Empty;
        var acc = new ChartOfAccount(companyId, Accounting.ChartRules.SuggestCode("6101", last, last), name, AccountType.Expense, false, _device.DeviceId, by);
        // If no 6101 group row exists, group is null and the account is placed with no parent.
        acc.SetPlacement(group?.Id, false, by);
        _db.ChartOfAccounts.Add(acc);
        // Id and Code are read from the saved entity, so the returned DTO reflects what was
        // persisted.
        await _db.SaveChangesAsync(ct);
        return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(acc.Id, acc.Code, acc.Name));
    }
}
