/*
 * Replaces the company's payroll pay-item list after checking the user's permission and the
 * current company. Items are trimmed, blank names are dropped, duplicate names are rejected
 * without regard to case, and any account codes are checked against the company's non-group,
 * non-deleted ledger accounts. The unpaid-leave default is added back if it is absent. The list is
 * written into the company's settings JSON, keeping the other options, and saved under the user's
 * id or username.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

public sealed class SavePayItemsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SavePayItemsCommand, Result>
{
    public async Task<Result> Handle(SavePayItemsCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanManageCompany", "change payroll items") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // An item whose name is empty after trimming is silently left out rather than reported,
        // and a whitespace-only account code becomes null, meaning no posting account.
        var items = request.Items
            .Select(i => i with { Name = (i.Name ?? "").Trim(), AccountCode = string.IsNullOrWhiteSpace(i.AccountCode) ? null : i.AccountCode.Trim() })
            .Where(i => i.Name.Length > 0)
            .ToList();

        // Only the first duplicated name is reported; "Tax" and "tax" count as the same.
        var dupName = items.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dupName != null) return Result.Failure($"\"{dupName.Key}\" is in the list twice.");

        // A posting account must be a real ledger account — not a group/heading, not someone
        // else's company.
        var codes = items.Where(i => i.AccountCode != null).Select(i => i.AccountCode!).Distinct().ToList();
        if (codes.Count > 0)
        {
            var known = await db.ChartOfAccounts.AsNoTracking()
                .Where(a => a.CompanyId == companyId && !a.IsDeleted && !a.IsGroup && codes.Contains(a.Code))
                .Select(a => a.Code)
                .ToListAsync(ct);

            // Reports the first requested code the query did not return, which also catches codes
            // that exist only as group headings or belong to another company.
            if (codes.FirstOrDefault(c => !known.Contains(c)) is { } bad)
                return Result.Failure($"There is no account {bad} to post to (a heading can't be posted to).");
        }

        // Keep unpaid leave in the list even if the caller dropped it.
        if (items.All(i => i.Id != PayItems.UnpaidLeaveId))
            items.Add(PayItems.Defaults.First(i => i.Id == PayItems.UnpaidLeaveId));

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("No active company.");

        // Only the payroll items change — the rest of the settings document must be
        // preserved, so it's re-serialised rather than replaced wholesale.
        var options = CompanyOptions.Parse(company.SettingsJson);
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings((options with
        {
            Payroll = options.Payroll with { Items = items },
        }).ToJson(), user);

        await db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
