using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.FixedAssets;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The chart of accounts, kept the way it ought to be for an accounting firm: a
/// hierarchy, where every account is either a heading (a group, a row you roll up
/// into) or an account that can be posted to, numbered so the code holds its place
/// on a report, and a list LORNELOR keeps because it posts to it by code.
///
/// These are the rules. They live here, beside the books they govern, because both
/// the settings screen and the journal-approval path have to know them — a post to
/// Cash comes through approval, not through the page — and a rule written in two
/// places drifts.
/// </summary>
public static class ChartRules
{
    /// <summary>
    /// Accounts that carry a subledger behind them — the parties, stock and fixed
    /// assets each have a register. LORNELOR opens those balances from the register, so
    /// this ledger's copy of their opening balance would be a second opening.
    /// </summary>
    private static readonly HashSet<string> SubledgerCodes = new()
    {
        "1103001", "2101001", "2101005", "1104001", "1103002", "3101005"
    };

    /// <summary>LORNELOR posts to these by code, or builds its reports on them.</summary>
    private static readonly HashSet<string> RequiredCodes =
        typeof(SystemAccountCodes)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            // The headings and groups the standard chart is built on.
            .Concat(["1", "2", "3", "4", "5", "6", "7", "11", "12", "21", "22", "2104", "1201", "1202", "6103"])
            // Each fixed-asset category's cost and accumulated-depreciation accounts.
            .Concat(System.Enum.GetValues<FixedAssetGroup>()
                .SelectMany(g => new[] { FixedAssetGroups.AccountCode(g), FixedAssetGroups.AccumulatedAccountCode(g) }))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is false only for the subledger codes listed above. Any other code, including an
    /// unknown one, allows an opening balance.
    /// </summary>
    public static bool AllowsOpeningBalance(string code) => !SubledgerCodes.Contains(code);

    /// <summary>The length of a sub-group's code; posting accounts below it are counted under it.</summary>
    private const int SubGroupDigits = 4;

    /// <summary>
    /// The match ignores case, like the set it reads.
    /// </summary>
    public static bool IsRequired(string code) => RequiredCodes.Contains(code);

    /// <summary>
    /// A code nothing can use again, for a row that has been deleted. The code unique
    /// index covers deleted rows, so a deleted row keeping its code would lock that
    /// number out of every parent forever; "DEL-" can never collide with a digits-and-
    /// dashes code. 16 characters, the cap the Chart of Accounts form holds a code to.
    /// </summary>
    public static string DeletedCode(Guid accountId) => $"DEL-{accountId:N}"[..16];

    /// <summary>
    /// The family an account's in. A contra asset answers to assets, a contra
    /// liability to liabilities, and so on; equity is its own family.
    /// </summary>
    public static AccountType ClassOf(AccountType type) => type switch
    {
        AccountType.Asset or AccountType.ContraAsset => AccountType.Asset,
        AccountType.Liability or AccountType.ContraLiability => AccountType.Liability,
        AccountType.Income or AccountType.ContraIncome => AccountType.Income,
        AccountType.Expense or AccountType.ContraExpense => AccountType.Expense,
        _ => AccountType.Equity,
    };

    /// <summary>
    /// Every account type that belongs under a parent of this type — itself and its
    /// contra. The chart list indents by level alone; the parent is what says the
    /// contra paired with Fixed Assets is Accumulated Depreciation.
    /// </summary>
    public static IReadOnlyList<AccountType> TypesUnder(AccountType parentType) => ClassOf(parentType) switch
    {
        AccountType.Asset => new[] { AccountType.Asset, AccountType.ContraAsset },
        AccountType.Liability => new[] { AccountType.Liability, AccountType.ContraLiability },
        AccountType.Income => new[] { AccountType.Income, AccountType.ContraIncome },
        AccountType.Expense => new[] { AccountType.Expense, AccountType.ContraExpense },
        _ => new[] { AccountType.Equity },
    };

    /// <summary>
    /// What a parent can be called by — on screen only. The enum is the type and LORNELOR
    /// reads the type; a "Contra revenue" group stays a revenue group, because a group
    /// rolls up with its own family and nothing else.
    /// </summary>
    public static string TypeLabel(AccountType type) => type switch
    {
        AccountType.ContraAsset => "Contra asset",
        AccountType.ContraLiability => "Contra liability",
        AccountType.ContraIncome => "Contra revenue",
        AccountType.ContraExpense => "Contra expense",
        _ => type.ToString(),
    };

    /// <summary>Debit-normal is debit + contra-credit; the rest are credit-normal.</summary>
    public static bool IsDebitNormal(AccountType type) =>
        type is AccountType.Asset or AccountType.Expense
            or AccountType.ContraLiability or AccountType.ContraIncome;

    /// <summary>
    /// The next code under a parent.
    ///
    /// Under the root, or a parent whose code is not all digits, the next free
    /// "parent-NN". A posting account under a parent deeper than a sub-group is
    /// counted under that sub-group, among the seven-character codes there.
    ///
    /// A posting account's step is three digits; a group's is one digit under a
    /// one-digit heading and two under anything deeper. Numbers 90 to 99 are held
    /// back wherever the step is wider than one digit. The count starts past the
    /// highest sibling, then goes back to the first free number from 1.
    ///
    /// <c>siblingCodes</c> gives the parent's own children; <c>takenCodes</c> is every
    /// code in the ledger, and the standard chart's codes are taken as well, so no
    /// code is ever handed out twice. If every number is taken, the parent gets a
    /// short random suffix.
    /// </summary>
    public static string SuggestCode(
        string parentCode, IEnumerable<string> siblingCodes, IEnumerable<string> takenCodes,
        bool isGroup = false)
    {
        // The comparison ignores case, matching how required codes are looked up.
        var taken = new HashSet<string>(takenCodes, StringComparer.OrdinalIgnoreCase);
        // Standard chart codes count as taken even when the ledger doesn't hold them, so a
        // suggestion never lands on one.
        foreach (var standard in StandardChartOfAccounts.All) taken.Add(standard.Code);

        // Top level: -01, -02 … under the root or a named parent.
        if (parentCode.Length == 0 || !parentCode.All(char.IsDigit))
        {
            // D2 pads only to two digits, so from 100 the suffix grows to three, for example
            // "ABC-01" and then "ABC-100".
            for (var n = 1; n < 1000; n++)
            {
                var candidate = $"{parentCode}-{n:D2}";
                if (!taken.Contains(candidate)) return candidate;
            }
            // The fallback is four hex characters from a new Guid, and it is returned without a
            // check against the taken set.
            return parentCode + "-" + Guid.NewGuid().ToString("N")[..4];
        }

        // A posting account under a parent deeper than a sub-group is counted under
        // the sub-group, so the chart doesn't grow a level its reports don't have.
        if (!isGroup && parentCode.Length > SubGroupDigits)
        {
            parentCode = parentCode[..SubGroupDigits];
            // A posting account's siblings become every seven-character code in the ledger and the
            // standard chart under the four-digit sub-group, not just the parent's own children.
            // For example, under "110301" the count runs among "1103001" to "1103999", since 4
            // digits plus a 3-digit step make 7.
            siblingCodes = taken.Where(c => c.Length == 7 && c.StartsWith(parentCode, StringComparison.Ordinal)).ToList();
        }

        // A child's own step relative to the parent's code.
        var width = isGroup
            ? parentCode.Length == 1 ? 1 : 2
            : 3;

        // The largest number the step can hold.
        var ceiling = (int)Math.Pow(10, width) - 1;
        var siblingNumbers = siblingCodes
            .Where(c => c.Length == parentCode.Length + width && c.StartsWith(parentCode, StringComparison.Ordinal)
                        && c.All(char.IsDigit))
            .Select(c => int.Parse(c[parentCode.Length..]))
            .Where(n => !Reserved(n))
            .ToList();
        // Reserved numbers are left out of the maximum, so a sibling in the 90 to 99 band doesn't
        // push the start past the open range. For example, siblings "1101", "1102", "1105" and
        // "1195" under "11" give a start of 6, so the suggestion is "1106".
        var start = siblingNumbers.Count > 0 ? siblingNumbers.Max() + 1 : 1;

        // Past the highest sibling first, then any free number from 1.
        foreach (var code in Enumerable.Range(start, Math.Max(0, ceiling - start + 1))
                                               .Concat(Enumerable.Range(1, ceiling)))
        {
            // The number never exceeds the ceiling, so padding always gives exactly the step's
            // width.
            var candidate = parentCode + code.ToString().PadLeft(width, '0');
            if (!Reserved(code) && !taken.Contains(candidate)) return candidate;
        }
        // The same fallback applies when every number in the step, outside the reserved band, is
        // taken.
        return parentCode + "-" + Guid.NewGuid().ToString("N")[..4];

        // The band held back for LORNELOR's own accounts.
        bool Reserved(int n) => width > 1 && n is >= 90 and <= 99;
    }
}

public record ChartAccountDto(
    Guid Id,
    string Code,
    string Name,
    AccountType Type,
    bool IsGroup,
    bool IsSystemAccount,
    bool IsActive,
    Guid? ParentId,
    int Level,
    decimal Balance,
    decimal OpeningBalance,
    bool HasPostings,
    int ChildCount,
    string? Alias = null)
{
    /// <summary>
    /// Whether this account's place and code can be changed at all. A code LORNELOR posts
    /// to is fixed for credibility and operations, not because renaming could break a
    /// report — reports aggregate on the parent chain, not on the code.
    /// </summary>
    public bool CanChangeCodeOrPlace => !IsRequired;

    /// <summary>
    /// Only an account LORNELOR doesn't need, with no postings and nothing under it,
    /// can be deleted.
    /// </summary>
    public bool CanDelete => !IsRequired && !HasPostings && ChildCount == 0;

    /// <summary>
    /// Protection needs both the system flag and a required code. A client's own account that
    /// happens to carry a required code can still be deleted, and the handler applies the same
    /// rule.
    /// </summary>
    public bool IsRequired => IsSystemAccount && ChartRules.IsRequired(Code);

    /// <summary>
    /// Groups never take an opening balance, and neither do subledger accounts, whose balances open
    /// from their registers.
    /// </summary>
    public bool CanHaveOpeningBalance => !IsGroup && ChartRules.AllowsOpeningBalance(Code);

    /// <summary>What the type list, the filter and a parent's type line call each type.</summary>
    public string TypeLabel => ChartRules.TypeLabel(Type);
}

/// <summary>
/// Deletes an account — for the ones nothing yet points at.
///
/// Only an account with nothing in it can go (no children, no postings, not one
/// LORNELOR posts to by code); the rest are switched off instead, because their code
/// and name still belong in every report that might name them later.
///
/// The code is freed. The uniqueness index covers deleted rows, so the deleted row
/// is given a code nothing else can hold, and a later account can take the number.
/// </summary>
public record DeleteAccountCommand(Guid AccountId) : IRequest<Result<string>>;

public sealed class DeleteAccountCommandHandler : IRequestHandler<DeleteAccountCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public DeleteAccountCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IAuditService audit)
    {
        _context = context;
        _currentUser = currentUser;
        _audit = audit;
    }

    /// <summary>
    /// The checks run in this order: permission, company, existence, required code, children,
    /// postings. Nothing is changed until they all pass.
    /// </summary>
    public async Task<Result<string>> Handle(DeleteAccountCommand request, CancellationToken cancellationToken)
    {
        // Deleting an account is a journal edit, not a chart-of-accounts one — the
        // Accounts module lets its users manage their chart, whose own CanDeleteCOA
        // permission the delete-mode accounting roles never carry.
        if (PermissionGuard.Deny(_currentUser, nameof(Lornelor.Domain.Permissions.CanDeleteJournalEntry), "delete accounts") is { } denied)
            return Result.Failure<string>(denied);
        // A company id in scope is not enough on its own; there must also be an active company.
        if (!TenantScope.TryGetCompanyId(out var companyId) || await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken) is null)
            return TenantScope.MissingCompany<string>();

        // An id from another company, or one already deleted, reads as not found.
        var account = await _context.ChartOfAccounts
            .FirstOrDefaultAsync(a => a.Id == request.AccountId && a.CompanyId == companyId && !a.IsDeleted, cancellationToken);
        if (account is null)
            return Result.Failure<string>("Account not found.");

        if (account.IsSystemAccount && ChartRules.IsRequired(account.Code))
            return Result.Failure<string>($"{account.Code} {account.Name} is one LORNELOR posts to (sales, taxes, cash …), so it can't be deleted. You can rename it.");

        // Only live children block the delete. Deleted ones hold DEL- codes and stay out of the
        // way.
        if (await _context.ChartOfAccounts.AnyAsync(a => a.ParentAccountId == account.Id && !a.IsDeleted, cancellationToken))
            return Result.Failure<string>($"{account.Code} {account.Name} has accounts under it. Delete or move those first.");

        // Any journal line on the account blocks the delete, whatever state its entry is in.
        if (await _context.JournalEntryLines.AnyAsync(l => l.AccountId == account.Id, cancellationToken))
            return Result.Failure<string>($"{account.Code} {account.Name} has entries, so it can't be deleted. Switch it off instead.");

        // When the user has no id, the username is recorded instead.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The code and name are captured before renumbering, so the audit entry and the result
        // name the original code and not the DEL- one.
        var code = account.Code;
        var name = account.Name;
        // A standard account's removal is recorded; a client's own code needs no record.
        if (account.IsSystemAccount || StandardChartOfAccounts.Find(code) is not null)
            await StandardAccountsRemoved.AddAsync(_context, companyId, code, userId, cancellationToken);

        // A deleted row's code must be free — the unique index covers deleted rows
        // too — so it is renamed and a later account can take the number.
        account.Renumber(ChartRules.DeletedCode(account.Id), account.Name, account.AccountType, userId);
        // The row is kept and flagged as deleted, not removed.
        account.IsDeleted = true;
        account.ModifiedOn = DateTime.UtcNow;
        account.ModifiedBy = userId;
        // The audit entry is written only after the save succeeds. If the save throws, no entry is
        // recorded.
        await _context.SaveChangesAsync(userId, cancellationToken);

        await _audit.LogAsync("Accounting", nameof(ChartOfAccount), account.Id, AuditAction.Deleted,
            $"Deleted unused account {code} {name}.", cancellationToken: cancellationToken);

        return Result.Success($"{code} {name}");
    }
}
