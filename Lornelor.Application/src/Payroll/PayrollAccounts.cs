/*
 * Finds a payroll ledger account by name in a company's chart of accounts, or creates it under a
 * named group when it is missing. EnsurePfAsync uses PayrollOptions.PfHeldInTrust to choose
 * between two PF account names and group codes, then hands off to EnsureAsync. EnsureAsync loads
 * the company's non-deleted accounts and then searches the context's local set. New accounts are
 * only added to the context, so saving them is up to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>The payroll accounts, resolved the same way posting resolves them.</summary>
public static class PayrollAccounts
{
    public const string EobiPayable = "EOBI Payable";
    public const string EobiExpense = "EOBI Contribution (employer)";
    public const string SalariesPayable = "Salaries Payable";
    public const string PfFund = "Employees' Provident Fund";
    public const string PfTrustPayable = "Provident Fund Payable (Trust)";
    public const string PfExpense = "Provident Fund Contribution (company)";
    /// <summary>
    /// This holds a group code, not an account name. EnsurePfAsync passes it as groupCode.
    /// </summary>
    public const string DeferredLiabilities = "2202";
    public const string GratuityProvision = "Provision for Gratuity";
    public const string GratuityExpense = "Gratuity Expense";
    public const string LeaveEncashment = "Leave Encashment";
    public const string NoticePayRecovered = "Notice Pay Recovered";
    public const string StaffRecoveries = "Recoveries from Staff";
    public const string OtherIncome = "4201";

    /// <summary>The PF fund account for the company's configured treatment — held in trust
    /// (liability) or outside it (deferred liability).</summary>
    public static Task<string> EnsurePfAsync(
        IApplicationDbContext db, Guid companyId, PayrollOptions options,
        string deviceId, string? userId, CancellationToken ct)
        => options.PfHeldInTrust
            ? EnsureAsync(db, companyId, PfTrustPayable, "2101", AccountType.Liability, deviceId, userId, ct)
            : EnsureAsync(db, companyId, PfFund, DeferredLiabilities, AccountType.Liability, deviceId, userId, ct);

    /// <summary>The account with this name, creating it under its group when missing.</summary>
    public static async Task<string> EnsureAsync(
        IApplicationDbContext db, Guid companyId, string name, string groupCode,
        AccountType type, string deviceId, string? userId, CancellationToken ct)
    {
        // The accounts are loaded first and the Local set is queried afterwards. Local also holds
        // accounts added but not yet saved, so repeated calls in one unit of work return the same
        // account and do not create duplicates.
        await db.ChartOfAccounts.Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .LoadAsync(ct);
        var all = db.ChartOfAccounts.Local
            .Where(a => a.CompanyId == companyId && !a.IsDeleted).ToList();

        // Only non-group accounts match, and the name comparison ignores case. A match returns its
        // code whatever its group or type.
        var existing = all.FirstOrDefault(a =>
            !a.IsGroup && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Code;

        // If groupCode is not in the chart, group is null. The new account's siblings are then the
        // accounts with no parent, and it is placed at the top level.
        var group = all.FirstOrDefault(a => a.Code == groupCode);
        // Every code in the company is passed, not just the siblings, and the comparison ignores
        // case.
        var takenCodes = all.Select(a => a.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var code = ChartRules.SuggestCode(groupCode,
            all.Where(a => a.ParentAccountId == group?.Id).Select(a => a.Code), takenCodes, false);

        var account = new ChartOfAccount(companyId, code, name, type, false, deviceId, userId);
        account.SetPlacement(group?.Id, false, userId);
        db.ChartOfAccounts.Add(account);
        return code;
    }
}
