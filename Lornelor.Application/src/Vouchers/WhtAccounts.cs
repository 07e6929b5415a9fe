using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The per-section WHT Payable ledger accounts.
///
/// The schema had them from day one - ChartOfAccount.WhtSection - and
/// nothing ever created the accounts. A certificate that cannot leave the
/// register owes the Department a liability, and every such row in revenue
/// was being booked against "WHT Payable" by name only. This is the
/// register end of the coupling.
///
/// Created on demand, the way the FBR sales-tax rate accounts are.
/// </summary>
public static class WhtAccounts
{
    public const string GroupName = "WHT Payable";

    /// <summary>
    /// The account for one section - "WHT u/s 149" - carrying its own
    /// WhtSection code, which is what ChartOfAccount.OwesWht keys on.
    /// </summary>
    public static string AccountName(string section) =>
        "WHT u/s " + WhtSection.CodeOf(section);

    /// <summary>
    /// Get-or-create both the WHT Payable group and the per-section account
    /// under it. The group is found by code 2103 or by name and is created
    /// only when neither matches; the account is matched by name. Returns the
    /// account's code for the caller to post against.
    /// </summary>
    public static async Task<string> EnsureAsync(
        IApplicationDbContext db, Guid companyId, string section,
        string deviceId, string userId, CancellationToken ct)
    {
        // Loads every live account of the company once, and all later lookups run on this list.
        // Accounts added below are not saved here, so a second call before the caller saves cannot
        // see them.
        var all = await db.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(ct);

        var name = AccountName(section);
        // Matches on the non-group account's name alone, case-insensitively, so an account renamed
        // away from "WHT u/s <code>" is not found and a new one is added.
        var existing = all.FirstOrDefault(a =>
            !a.IsGroup && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Code;

        // Current Liabilities, which is where 21 sits in the posture table.
        // Fall back to the level-1 liability group 2, and to the top level
        // if there is no liability group at all.
        var current = all.FirstOrDefault(a => a.Code == "21")
            ?? all.FirstOrDefault(a => a.Code == "2");
        // A group coded 2103 wins over a group found by name, and either must be a group.
        var group = all.FirstOrDefault(a => a.IsGroup && a.Code == "2103")
            ?? all.FirstOrDefault(a => a.IsGroup
                && string.Equals(a.Name, GroupName, StringComparison.OrdinalIgnoreCase));

        // Holds every loaded code in the chart, whatever its parent, so suggested codes never
        // collide with an existing one.
        var taken = all.Select(a => a.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (group is null)
        {
            // With no group found, 2103 can only be taken by a non-group account. In that case a
            // free group code is suggested under Current Liabilities, or under "21" when no
            // liability parent exists.
            var groupCode = taken.Contains("2103")
                ? ChartRules.SuggestCode(
                    current?.Code ?? "21",
                    all.Where(a => a.ParentAccountId == current?.Id).Select(a => a.Code),
                    taken,
                    isGroup: true)
                : "2103";
            group = new ChartOfAccount(
                companyId, groupCode, GroupName, AccountType.Liability, false, deviceId, userId);
            // A null parent puts the new group at the top level.
            group.SetPlacement(current?.Id, true, userId);
            db.ChartOfAccounts.Add(group);
            // Reserves the group's code so the account suggested next cannot reuse it.
            taken.Add(groupCode);
        }

        // For a group created above, no loaded account has it as parent, so only the taken codes
        // limit the suggestion.
        var code = ChartRules.SuggestCode(
            group.Code,
            all.Where(a => a.ParentAccountId == group.Id).Select(a => a.Code),
            taken,
            isGroup: false);

        var account = new ChartOfAccount(
            companyId, code, name, AccountType.Liability, false, deviceId, userId);
        account.SetPlacement(group.Id, false, userId);
        db.ChartOfAccounts.Add(account);
        // The code is returned before anything is saved, and saving is left to the caller.
        return account.Code;
    }
}
