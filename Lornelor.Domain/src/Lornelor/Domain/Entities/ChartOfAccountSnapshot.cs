using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A read-only copy of one chart-of-accounts head as it stood when it was read, for callers that
/// look an account up by code and must not change it.
/// </summary>
public sealed record ChartOfAccountSnapshot(
    Guid Id,
    Guid CompanyId,
    string Code,
    string Name,
    AccountType AccountType,
    Guid? ParentAccountId,
    bool IsGroup,
    bool IsSystemAccount,
    bool IsActive,
    decimal CurrentBalance)
{
    public static ChartOfAccountSnapshot From(ChartOfAccount account) => new(
        account.Id, account.CompanyId, account.Code, account.Name, account.AccountType,
        account.ParentAccountId, account.IsGroup, account.IsSystemAccount, account.IsActive,
        account.CurrentBalance);
}
