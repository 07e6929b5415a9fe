using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// Add one account (with its type and whether it's a group) or save changes to one.
/// The code is typed in, or suggested from the chart's numbering (the next free
/// number under the parent group) when left empty and automatic codes are on.
///
/// The required heads of the standard chart keep their code and place: only their
/// name and details can change.
public sealed class SaveAccountCommandHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser,
    IDeviceService device,
    IAuditService audit,
    Notifier notifier = null)
    : IRequestHandler<SaveAccountCommand, Result<Guid>>
{
    // the code to use, when one wasn't typed: right after the parent's last code, or, for
    // a new main group, the first of 8 and 9 that's still free
    private static string? NextCode(SaveAccountCommand request, List<ChartOfAccount> accounts)
    {
        var codes = accounts.Select(a => a.Code).ToList();
        if (request.ParentId is { } parentId)
        {
            var parent = accounts.FirstOrDefault(a => a.Id == parentId);
            // A missing parent gives no suggestion. The caller then fails asking for a code.
            if (parent == null) return null;
            return ChartRules.SuggestCode(
                parent.Code,
                accounts.Where(a => a.ParentAccountId == parent.Id).Select(a => a.Code),
                codes,
                request.IsGroup);
        }
        // Only a new main group gets a top-level suggestion. A plain account at the top gets none.
        return request.IsGroup
            ? new[] { "8", "9" }.FirstOrDefault(c => !codes.Contains(c, StringComparer.OrdinalIgnoreCase))
            : null;
    }

    public async Task<Result<Guid>> Handle(SaveAccountCommand request, CancellationToken cancellationToken)
    {
        // Adding and editing are checked against different permissions.
        var denied = request.AccountId == null
            ? PermissionGuard.Deny(currentUser, "CanCreateJournalEntry", "add accounts")
            : PermissionGuard.Deny(currentUser, "CanEditJournalEntry", "edit accounts");
        if (denied != null) return Result.Failure<Guid>(denied);

        // Both a tenant company id and an active company are required.
        if (!TenantScope.TryGetCompanyId(out var companyId) ||
            await CompanyContext.GetActiveCompanyAsync(context, cancellationToken) == null)
            return TenantScope.MissingCompany<Guid>();

        // A null code or name is treated as empty.
        var code = (request.Code ?? string.Empty).Trim();
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0) return Result.Failure<Guid>("Enter the account name.");
        if (name.Length > 200) return Result.Failure<Guid>("The account name is too long.");

        var accounts = await context.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(cancellationToken);
        // Falls back to the username when there is no user id.
        var by = currentUser.UserId?.ToString() ?? currentUser.Username;

        var account = request.AccountId.HasValue
            ? accounts.FirstOrDefault(a => a.Id == request.AccountId.Value)
            : null;
        if (request.AccountId.HasValue && account == null)
            return Result.Failure<Guid>("Account not found.");

        // A required head of the default chart: only its details and its name can change.
        if (account is { IsSystemAccount: true } && ChartRules.IsRequired(account.Code))
        {
            ApplyDetails(account, request.Details, by);
            // For a required head, the requested code, parent, type and group flag are ignored.
            // Only the details, name and active flag are used.
            return await SaveBuiltInAsync(account, name, request.IsActive, accounts, by, cancellationToken);
        }

        // A standard account that is edited becomes the company's own; when its code
        // changes, the old standard code is remembered as removed for this company.
        if (account is { IsSystemAccount: true })
        {
            // The removal is recorded only when the code actually changes. The account becomes the
            // company's own either way.
            if (!string.Equals(account.Code, code, StringComparison.OrdinalIgnoreCase))
                await StandardAccountsRemoved.AddAsync(context, companyId, account.Code, by, cancellationToken);
            account.MakeCompanyOwn(by);
        }

        // the code: typed in, or (when the accounts page has automatic codes on) suggested
        if (code.Length == 0 && account == null)
        {
            var features = await CompanyOptions.LoadAsync(context, companyId, cancellationToken);
            if (!features.Features.AutoAccountCodes)
                return Result.Failure<Guid>("Type a code for the account. (Automatic account codes are switched off in Company Settings › Accounts.)");

            // A null suggestion becomes empty and fails on the next check. This also happens when
            // the parent can't be found or both 8 and 9 are taken.
            code = NextCode(request, accounts) ?? string.Empty;
        }
        if (code.Length == 0) return Result.Failure<Guid>("Enter the account code.");
        if (code.Length > 20 || !code.All(c => char.IsLetterOrDigit(c) || c is '-' or '.'))
            return Result.Failure<Guid>("Use up to 20 letters, digits, dots or dashes for the code.");
        // Case doesn't matter. The account being edited may keep its own code.
        if (accounts.Any(a => string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase) && a.Id != account?.Id))
            return Result.Failure<Guid>($"Code {code} is already used by another account.");

        // A code of the standard chart stays kept for its standard account unless that
        // account was removed from this company; an account already holding the code
        // may keep it.
        var standard = StandardChartOfAccounts.Find(code);
        // An account whose current code equals the typed code passes. Any other use of a standard
        // code needs that code in this company's removed list.
        if (standard != null && (account?.Code != code) &&
            !(await StandardAccountsRemoved.ListAsync(context, companyId, cancellationToken))
                .Contains(code, StringComparer.OrdinalIgnoreCase))
            return Result.Failure<Guid>($"Code {code} is kept for LORNELOR's standard account \"{standard.Name}\". Choose another code.");

        // deleted accounts still holding this code get a fresh code out of the way first,
        // so the account saved here can take it
        var clash = await context.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && a.IsDeleted && a.Code == code)
            .ToListAsync(cancellationToken);
        // The deleted holders are renumbered here and saved on their own once every check has
        // passed, so the code is already freed when this account is written with it.
        if (clash.Count > 0)
        {
            foreach (var c in clash)
                c.Renumber(ChartRules.DeletedCode(c.Id), c.Name, c.AccountType, by);
        }

        ChartOfAccount? parent = null;
        AccountType type;
        if (request.ParentId.HasValue)
        {
            parent = accounts.FirstOrDefault(a => a.Id == request.ParentId.Value);
            if (parent == null) return Result.Failure<Guid>("The group to put it under was not found.");
            if (!parent.IsGroup)
                return Result.Failure<Guid>($"{parent.Code} {parent.Name} is an account, not a group. Choose a group to put it under.");
            if (account != null && IsSelfOrUnder(parent, account, accounts))
                return Result.Failure<Guid>("An account can't be put under itself or under one of its own sub-accounts.");

            // the chart is class › main group › group › sub-group › sub-sub-group › account;
            // reject anything that would make it more than six levels deep
            var depth = LevelOf(parent, accounts) + 1 + (account == null ? 0 : HeightBelow(account, accounts));
            if (depth > 6)
                return Result.Failure<Guid>($"The chart can go 6 levels deep (class › main group › group › sub-group › sub-sub-group › account). " +
                    $"Under {parent.Code} {parent.Name} this would make {depth}. Put it under a higher group.");

            var allowed = ChartRules.TypesUnder(parent.AccountType);
            // With no type requested, the first type allowed under the parent is used. This relies
            // on TypesUnder returning at least one type.
            type = request.Type is { } requested && allowed.Contains(requested) ? requested : allowed[0];
            // A requested type the parent doesn't allow fails here rather than being silently
            // replaced by the default.
            if (request.Type is { } chosen && !allowed.Contains(chosen))
                return Result.Failure<Guid>($"Under {parent.Name} an account must be {string.Join(" or ", allowed.Select(ChartRules.TypeLabel))}.");
        }
        else
        {
            if (!request.IsGroup)
                return Result.Failure<Guid>("Choose the group this account goes under.");
            if (request.Type is not { } topType)
                return Result.Failure<Guid>("Choose the type of this main group (asset, liability, equity, revenue or expense).");
            type = topType;
        }

        if (account == null)
        {
            account = new ChartOfAccount(companyId, code, name, type, false, device.DeviceId, by);
            account.SetPlacement(parent?.Id, request.IsGroup, by);
            ApplyDetails(account, request.Details, by);
            // a new plain account waits for approval when the company's settings ask for it
            if (!request.IsGroup)
            {
                var f = await CompanyOptions.LoadAsync(context, companyId, cancellationToken);
                if (MasterApprovals.MustWait(f.Features, currentUser.CurrentRole))
                {
                    account.SetAwaitingApproval(true, by);
                    // The account waits for approval even when alerts are off. Only the notice
                    // depends on them.
                    if (await ApprovalAlerts.OnAsync(context, notifier, companyId, cancellationToken))
                    {
                        var watchers = await ApprovalAlerts.AdminsAndManagersAsync(context, companyId, cancellationToken);
                        await ApprovalAlerts.TellAsync(notifier, companyId, watchers, currentUser.UserId,
                            $"New account {account.Code} waiting for approval",
                            $"{currentUser.FullName ?? currentUser.Username} added account {account.Code} {name}. It can be posted to once approved: approve or reject it in Approvals.",
                            "approvals", null, by, cancellationToken);
                    }
                }
            }
            // The audit entry is written only after the save has succeeded.
            if (clash.Count > 0) await context.SaveChangesAsync(by, cancellationToken);
            context.ChartOfAccounts.Add(account);
            await context.SaveChangesAsync(by, cancellationToken);
            await audit.LogAsync("Accounting", nameof(ChartOfAccount), account.Id, AuditAction.Create,
                $"Added {(request.IsGroup ? "group" : "account")} {code} {name}" +
                (parent == null ? "." : $" under {parent.Code} {parent.Name}."),
                null, new { Code = code, Name = name, Type = type, request.IsGroup, Parent = parent?.Code }, cancellationToken);
            return Result.Success(account.Id);
        }

        // A group with entries can't turn plain's opposite way either. An account with entries
        // can't become a group, and a group with children can't become plain.
        if (account.IsGroup != request.IsGroup)
        {
            if (request.IsGroup)
            {
                if (await HasPostingsAsync(account.Id, cancellationToken))
                    return Result.Failure<Guid>($"{account.Code} {account.Name} already has entries, so it can't become a group.");
            }
            else if (accounts.Any(a => a.ParentAccountId == account.Id))
            {
                return Result.Failure<Guid>($"{account.Code} {account.Name} has accounts under it, so it can't become a plain account.");
            }
        }

        // A change of class is blocked only once the account has entries. Without entries it may
        // move freely.
        if (ChartRules.ClassOf(type) != ChartRules.ClassOf(account.AccountType) &&
            await HasPostingsAsync(account.Id, cancellationToken))
            return Result.Failure<Guid>($"{account.Code} {account.Name} already has entries, so it can't move to a different class.");

        var activeProblem = CheckActive(account, request.IsActive, accounts);
        if (activeProblem != null) return Result.Failure<Guid>(activeProblem);

        var before = new { account.Code, account.Name, account.AccountType, account.IsGroup, account.ParentAccountId, account.IsActive };
        // Taken before Renumber overwrites the code, so the entry relabel and the audit see the
        // old value.
        var oldCode = account.Code;

        if (clash.Count > 0) await context.SaveChangesAsync(by, cancellationToken);
        account.Renumber(code, name, type, by);
        account.SetPlacement(parent?.Id, request.IsGroup, by);
        // The name was already set by Renumber, so none is passed here.
        account.Update(null, request.IsActive, by);
        ApplyDetails(account, request.Details, by);

        // an account's own entries follow it when either the code or the name (which
        // each posting line carries a copy of) changes
        if (oldCode != code || before.Name != name)
        {
            // Loads every posting line of the account. The relabel goes into the same save as the
            // account change.
            var lines = await context.JournalEntryLines.Where(l => l.AccountId == account.Id).ToListAsync(cancellationToken);
            foreach (var line in lines) line.Relabel(code, name, by);
        }

        await context.SaveChangesAsync(by, cancellationToken);
        await audit.LogAsync("Accounting", nameof(ChartOfAccount), account.Id, AuditAction.Update,
            $"Changed account {oldCode} → {code} {name}.", before,
            new { Code = code, Name = name, Type = type, request.IsGroup, Parent = parent?.Code, request.IsActive }, cancellationToken);
        return Result.Success(account.Id);
    }

    /// Details on for a built-in account, with its name changeable but not switched off.
    private async Task<Result<Guid>> SaveBuiltInAsync(ChartOfAccount account, string name, bool isActive,
        List<ChartOfAccount> accounts, string userId, CancellationToken cancellationToken)
    {
        if (!isActive)
            return Result.Failure<Guid>($"{account.Code} {account.Name} is one of LORNELOR's standard accounts and can't be switched off.");

        if (account.Name == name)
        {
            // Nothing is renamed, but this save still keeps the details applied just before.
            await context.SaveChangesAsync(userId, cancellationToken);
            return Result.Success(account.Id);
        }

        var before = account.Name;
        account.Update(name, null, userId);

        // an account's own entries carry a copy of its name, so follow the rename
        var lines = await context.JournalEntryLines.Where(l => l.AccountId == account.Id).ToListAsync(cancellationToken);
        foreach (var line in lines) line.Relabel(account.Code, name, userId);

        await context.SaveChangesAsync(userId, cancellationToken);
        await audit.LogAsync("Accounting", nameof(ChartOfAccount), account.Id, AuditAction.Update,
            $"Renamed standard account {account.Code} from \"{before}\" to \"{name}\".", new { Name = before }, new { Name = name }, cancellationToken);
        return Result.Success(account.Id);
    }

    private static void ApplyDetails(ChartOfAccount account, AccountMasterDetails? d, string userId)
    {
        if (d == null) return;
        account.SetMasterDetails(d.Alias, d.PrintName, d.Address, d.City, d.Country, d.Phone,
            d.Mobile, d.Email, d.ContactPerson, d.Ntn, d.Strn, userId);
    }

    // switching an account off asks first: its sub-accounts must be off already (the
    // tree shouldn't keep live accounts under a dead group) and its balance must be
    // zero — an account with money against it shouldn't just disappear from screens
    private static string? CheckActive(ChartOfAccount account, bool isActive, List<ChartOfAccount> accounts)
    {
        // Only a change from on to off is checked.
        if (isActive || !account.IsActive) return null;   // switching off only; switching on is always fine

        if (accounts.Any(a => a.ParentAccountId == account.Id && a.IsActive))
            return $"Switch off the accounts under {account.Code} {account.Name} first.";

        if (account.CurrentBalance != 0)
            return $"{account.Code} {account.Name} still has a balance of {account.CurrentBalance:N2}. " +
                   "Move it to another account with a journal voucher first.";

        return null;
    }

    // the chart is at most six levels deep: a class (1) › main group (2) › group (3) ›
    // sub-group (4) › sub-sub-group (5) › account (6)
    private static int LevelOf(ChartOfAccount account, List<ChartOfAccount> accounts)
    {
        var byId = accounts.ToDictionary(a => a.Id);
        var level = 1;
        var current = account.ParentAccountId is { } p ? byId.GetValueOrDefault(p) : null;
        // The cap of 50 stops a loop in the parent links from running forever. The level returned
        // is then at most 50.
        while (current != null && level < 50)
        {
            level++;
            current = current.ParentAccountId is { } pid ? byId.GetValueOrDefault(pid) : null;
        }
        return level;
    }

    // how many levels of accounts hang under it (0 = nothing under it)
    private static int HeightBelow(ChartOfAccount account, List<ChartOfAccount> accounts, int guard = 0)
    {
        var children = accounts.Where(a => a.ParentAccountId == account.Id && !a.IsDeleted).ToList();
        // The guard ends the recursion after 51 nested calls, for the same reason.
        if (children.Count == 0 || guard > 50) return 0;
        return 1 + children.Max(c => HeightBelow(c, accounts, guard + 1));
    }

    private static bool IsSelfOrUnder(ChartOfAccount candidate, ChartOfAccount account, List<ChartOfAccount> accounts)
    {
        var byId = accounts.ToDictionary(a => a.Id);
        // Walks up from the intended parent. Finding the account itself on the way means the move
        // would create a loop.
        for (var current = candidate; current != null; current = current.ParentAccountId is { } p ? byId.GetValueOrDefault(p) : null)
        {
            if (current.Id == account.Id) return true;
        }
        return false;
    }

    private Task<bool> HasPostingsAsync(Guid accountId, CancellationToken cancellationToken) =>
        context.JournalEntryLines.AnyAsync(l => l.AccountId == accountId, cancellationToken);
}
