namespace Lornelor.Application.Features.Banking;

using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Returns the existing leaf when the trimmed name matches one under the chosen group, otherwise
/// creates a new one; both paths report success.
/// </summary>
public sealed class AddBankAccountCommandHandler : IRequestHandler<AddBankAccountCommand, Result<BankAccountDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ISender _sender;

    public AddBankAccountCommandHandler(IApplicationDbContext context, ISender sender)
    {
        _context = context;
        _sender = sender;
    }

    public async Task<Result<BankAccountDto>> Handle(AddBankAccountCommand request, CancellationToken cancellationToken)
    {
        // A null name becomes empty, so it fails the two-character minimum below instead of
        // throwing.
        var name = request.Name?.Trim() ?? string.Empty;
        if (name.Length < 2)
        {
            return Result.Failure<BankAccountDto>("Type the bank's name, e.g. \"HBL Current A/C\".");
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<BankAccountDto>();
        }

        // Find the group this account belongs under: "Cash in Hand" (1101)
        // or "Bank Accounts" (1102).
        var groups = await _context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.ParentAccountId, a.CurrentBalance })
            .ToListAsync(cancellationToken);

        var groupCode = request.IsCash ? "1101" : "1102";
        var group = groups.FirstOrDefault(a => a.Code == groupCode);
        if (group is null)
        {
            return Result.Failure<BankAccountDto>(
                request.IsCash
                    ? "The \"Cash in Hand\" group is missing from the chart of accounts."
                    : "The \"Bank Accounts\" group is missing from the chart of accounts.");
        }

        // Only direct children of the group count, so a same-named account elsewhere in the chart
        // does not block creation.
        var siblings = groups.Where(a => a.ParentAccountId == group.Id).ToList();

        // An existing child of this group with the same name? Then just hand
        // back its id — the demand is idempotent.
        var existing = siblings.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        // Matching ignores case, so "hbl current a/c" returns an existing "HBL Current A/C".
        if (existing is not null)
        {
            return Result.Success(new BankAccountDto(existing.Id, existing.Code, existing.Name, existing.CurrentBalance, request.IsCash));
        }

        // Otherwise create a new leaf under this group with the next free code.
        var code = ChartRules.SuggestCode(group.Code, siblings.Select(a => a.Code), groups.Select(a => a.Code), false);

        // Being under the group is what makes it a cash or bank account (see BankAccounts).
        var created = await _sender.Send(new SaveAccountCommand(
            AccountId: null,
            ParentId: group.Id,
            Code: code,
            Name: name,
            IsGroup: false,
            Type: AccountType.Asset), cancellationToken);

        // A new account is reported with a zero balance, and a failed save passes its error
        // through unchanged.
        return created.IsSuccess
            ? Result.Success(new BankAccountDto(created.Value, code, name, 0m, request.IsCash))
            : Result.Failure<BankAccountDto>(created.Error);
    }
}
