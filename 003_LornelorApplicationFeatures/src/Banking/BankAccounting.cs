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
    /// <summary>
    /// Only rejects an empty name; the handler trims it before use.
    /// </summary>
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
        var name = request.Name.Trim();
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ExpenseAccountDto>();
        // The match is case-insensitive on the trimmed name. An existing expense account with that
        // name is returned instead of adding a duplicate, so repeating the command is harmless.
        var existing = await _db.ChartOfAccounts.FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted &&
            a.AccountType == AccountType.Expense && a.Name.ToLower() == name.ToLower(), ct);
        if (existing is not null)
            return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(existing.Id, existing.Code, existing.Name));

        // next free 5xxx-series number
        var last = await _db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.AccountType == AccountType.Expense)
            .Select(a => a.Code).ToListAsync(ct);
        // With no expense accounts the maximum is 4999, so the first code is 5000. With codes 5000
        // and 5003 the next is 5004, and gaps are never reused.
        var max = last.Select(c => Lornelor.Domain.NumberParsing.ParseInt(c, 4999)).DefaultIfEmpty(4999).Max();
        // The code comes from the highest existing code, so two concurrent adds can both compute
        // the same value.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username ?? string.Empty;
        var acc = new ChartOfAccount(companyId, (max + 1).ToString(), name, AccountType.Expense, false, _device.DeviceId, by);
        _db.ChartOfAccounts.Add(acc);
        await _db.SaveChangesAsync(ct);
        return Result<ExpenseAccountDto>.Ok(new ExpenseAccountDto(acc.Id, acc.Code, acc.Name));
    }
}
