using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using static Lornelor.Application.Features.Auth.AccountAccess;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// "Things are waiting for your approval" notifications (the Approval alerts setting →
/// <c>VerificationSettings.NotifyOtherApprovals</c>), shared by every flow that creates
/// something needing approval — so the rule is in exactly one place, with no room to drift.
/// </summary>
public static class ApprovalAlerts
{
    /// <summary>Is the "someone else waits for approval" setting on for this business?</summary>
    public static async Task<bool> OnAsync(
        IApplicationDbContext db, Notifier? notifier, Guid companyId, CancellationToken ct)
        => notifier is not null
           && (await CompanyOptions.LoadAsync(db, companyId, ct)).Verification.NotifyOtherApprovals;

    /// <summary>
    /// The people allowed to approve (decided by the caller's <paramref name="permission"/>):
    /// owners always count, a person with a role counts only when that active role carries
    /// the permission, and an admin without a role counts.
    /// </summary>
    public static async Task<List<Guid>> PeopleWhoMayAsync(
        IApplicationDbContext db, Guid companyId, string permission, CancellationToken ct)
    {
        List<PersonInBusiness> people = await AccountAccess.PeopleInAsync(db, companyId, ct);

        List<Guid> roleIds = [.. people
            .Where(p => p.ShopRoleId is not null)
            .Select(p => p.ShopRoleId!.Value)
            .Distinct()];
        Dictionary<Guid, IReadOnlyList<string>> roles = roleIds.Count == 0
            ? []
            : await db.ShopRoles.AsNoTracking()
                .Where(r => roleIds.Contains(r.Id) && !r.IsDeleted && r.IsActive)
                .ToDictionaryAsync(r => r.Id, r => (IReadOnlyList<string>)r.Actions, ct);

        return [.. people
            .Where(p =>
            {
                if (p.Role == UserRole.owner) return true;                      // owner: root
                if (p.ShopRoleId is not { } gate) return p.Role == UserRole.admin;  // roleless admin ~ Admin
                return roles.TryGetValue(gate, out IReadOnlyList<string>? actions)
                    && actions.Contains(permission);
            })
            .Select(p => p.Id)
            .Distinct()];
    }

    /// The owners and admins of the business, regardless of role gates.
    public static async Task<List<Guid>> AdminsAndManagersAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
        => [.. (await AccountAccess.PeopleInAsync(db, companyId, ct))
            .Where(p => p.Role is UserRole.owner or UserRole.admin)
            .Select(p => p.Id)
            .Distinct()];

    /// <summary>
    /// The <c>user</c> id a person's stored actor string refers to. New rows store that id
    /// explicitly; legacy rows stored the USERNAME — resolve it case-insensitively within the
    /// business, so a legacy upload still names its uploader. <c>null</c> when it names nobody.
    /// </summary>
    public static async Task<Guid?> UserOfAsync(
        IApplicationDbContext db, Guid companyId, string? enteredBy, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(enteredBy)) return null;
        if (Guid.TryParse(enteredBy, out Guid id)) return id;

        PersonInBusiness? match = (await AccountAccess.PeopleInAsync(db, companyId, ct))
            .FirstOrDefault(p => string.Equals(p.Username, enteredBy, StringComparison.OrdinalIgnoreCase));
        return match?.Id;
    }

    /// Notify each of <paramref name="people"/> (skipping <paramref name="except"/> — the person
    /// whose act this was), failing quietly.
    public static async Task TellAsync(
        Notifier notifier, Guid companyId, IEnumerable<Guid> people, Guid? except,
        string title, string body, string? route, Guid? recordId, string? createdBy, CancellationToken ct)
    {
        foreach (Guid me in people.Distinct())
        {
            if (except is { } skip && me == skip) continue;
            try { await notifier.NotifyAsync(companyId, me, title, body, route, recordId, false, createdBy, ct); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Tell admins + managers that new item(s) are waiting for approval — one notification for a
    /// batch. No-ops when the setting is off. <paramref name="me"/> is skipped.
    /// </summary>
    public static async Task NewItemsWaitingAsync(
        IApplicationDbContext db, Notifier? notifier, Guid companyId,
        Guid? me, string who, IReadOnlyList<(string Name, string Kind)> items,
        string? createdBy, CancellationToken ct)
    {
        if (items.Count == 0 || !await OnAsync(db, notifier, companyId, ct)) return;

        string title = items.Count == 1
            ? $"New item {items[0].Name} waiting for approval"
            : $"{items.Count} new items waiting for approval";
        string body = items.Count == 1
            ? $"{who} added {items[0].Name} {items[0].Kind}. It can be used once approved: approve or reject it in Approvals."
            : $"{who} added {items.Count} items ({string.Join(", ", items.Take(5).Select(i => i.Name))}{(items.Count > 5 ? " …" : "")}). They can be used once approved: approve or reject them in Approvals.";

        await TellAsync(notifier!, companyId, await AdminsAndManagersAsync(db, companyId, ct),
            me, title, body, "approvals", recordId: null, createdBy, ct);
    }
}
