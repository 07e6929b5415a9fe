using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using System.Text.Json;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Approval rules for vouchers and every other change that changes money: levels by
/// amount (each level's own users or groups — either, or both — so some can decide
/// alone while others need a second), requested by someone else, signed off one level
/// at a time, and by an approver who didn't approve the earlier ones.
/// </summary>
public static class VoucherApprovals
{
    /// <summary>True while an approved change is applied: the handlers then perform the
    /// change instead of holding it again.</summary>
    private static readonly AsyncLocal<bool> Approving = new();

    /// <summary>The request currently being executed, per task. A task may start others
    /// — a generated event runs through the same mediator, and a synthetic request may
    /// run on another task — and they belong to the same piece of work: only the outer
    /// one holds for approval.</summary>
    private static readonly AsyncLocal<object?> Running = new();

    /// <summary>True while an approver's own change is being carried out (inside
    /// <see cref="Approve"/>): approving re-runs the original request with the
    /// checks lifted.</summary>
    public static bool IsApproving => Approving.Value;

    /// <summary>Runs <paramref name="request"/> as the outermost request: it holds
    /// again if it changes money, and the request it wrote down — including the
    /// numbers an event derived from it — is the one an approver's "Approve" runs.</summary>
    public static IDisposable RunDocument(object request)
    {
        // The earlier value is restored on dispose, not cleared, so ending an inner run leaves the
        // outer request current. AsyncLocal changes made in a child flow don't flow back to the
        // caller.
        var before = Running.Value;
        // Only the outermost request is recorded: a request started inside another leaves the
        // outer one in place, so the outer one stays the one that holds and is replayed on
        // approval.
        Running.Value ??= request;
        return new Restore(() => Running.Value = before);
    }

    /// <summary>True for a request that runs within another request (a created event
    /// running the update it caused): one piece of work, so both save — atomically.</summary>
    public static bool IsStepOfAnother(object request)
    {
        var current = Running.Value;
        // Identity, not value equality: a separate request object with the same contents still
        // counts as a step of the current one.
        return current is not null && !ReferenceEquals(current, request);
    }

    /// <summary>True for a step of a request an approval is holding: the number it
    /// carries stays, and an approval is written onto it.</summary>
    public static bool MayKeepNumber(object request) =>
        IsStepOfAnother(request);

    /// <summary>Runs <paramref name="undo"/> when done, whether or not an error escaped.</summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>Lifts the approval checks until disposed — an approver's own change, or a
    /// rule that doesn't apply.</summary>
    public static IDisposable Approve()
    {
        // Restoring the earlier value lets nested Approve scopes end in any order without
        // switching the checks back on while an outer scope is still open.
        var before = Approving.Value;
        Approving.Value = true;
        return new Restore(() => Approving.Value = before);
    }

    /// <summary>True for a user who may decide at a voucher level at all: an Administrator
    /// or an Approver. The everyday part of the app (the posting) is everyone's; the
    /// work asking an approver is theirs.</summary>
    public static bool CanApprove(ICurrentUserService user) =>
        user.CurrentRole is UserRole.Administrator or UserRole.Approver;

    /// <summary>Every level a change needs to hold for — or none at all, where the change
    /// can't hold: no rule for it, or a change its rule leaves alone. The change is
    /// simply made then. An Administrator needs none either — they sign off by changing
    /// it: there is nobody above to ask — and neither does an Approver while no voucher
    /// rule is set at all.</summary>
    public static async Task<IReadOnlyList<ApprovalLevel>> LevelsNeededAsync(
        IApplicationDbContext db, ICurrentUserService user, Guid companyId, VoucherKind kind,
        decimal amount, ApprovalAction action, CancellationToken ct)
    {
        // An approval that is already being applied, or an Administrator, never holds again.
        if (IsApproving || user.CurrentRole is UserRole.Administrator)
        {
            return [];
        }

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        var rule = ApprovalRules.For(options, kind);
        // Without a rule nothing holds; a Change, Cancel or Delete holds only when the rule covers
        // changes.
        if (rule is null || (action != ApprovalAction.Create && !rule.Changes))
        {
            return [];
        }
        // An Approver holds for a document rule, but not while the company has no voucher rule at
        // all.
        if (!ApprovalRules.HasVoucherRules(options) && user.CurrentRole == UserRole.Approver)
        {
            return [];
        }

        return ApprovalRules.LevelsFor(rule, amount);
    }

    /// <summary>Holds a voucher posting or change without making it: the request is
    /// written down with its action and target, and the first level's approvers are
    /// told.</summary>
    public static async Task<VoucherApproval> HoldAsync(
        IApplicationDbContext db, Notifier notifier, ICurrentUserService user, string deviceId,
        Guid companyId, VoucherKind kind, DateTime date, decimal amount, string description,
        string requestJson, ApprovalAction action, Guid? targetId, string? targetNumber,
        IReadOnlyList<ApprovalLevel> levels, CancellationToken ct)
    {
        // The id as text, or the username when there is no id. The same text is compared later
        // with an approver's id to skip and bar the requester.
        var requester = user.UserId?.ToString() ?? user.Username;
        var held = new VoucherApproval(
            companyId, kind, date, amount, description.Length == 0 ? VoucherPosting.KindName(kind) : description,
            requestJson, user.FullName ?? user.Username, deviceId, requester, action, targetId, targetNumber,
            levels.Count);
        // The request stands on the trail.
        held.SetHistory(ApprovalHistory.Add(null, new ApprovalStep(
            0, ActionText(action, kind, targetNumber), user.FullName ?? user.Username,
            DateTime.UtcNow, null, null)));
        db.VoucherApprovals.Add(held);
        // levels must hold at least one level: an empty list throws here. Only the first level is
        // told; later levels are told as each one is approved.
        await NotifyLevelAsync(db, notifier, companyId, held, levels[0], requester, ct);
        await db.SaveChangesAsync(requester, ct);
        return held;
    }

    /// <summary>Holds a change to a document. Levels: one per amount the document's rule
    /// names, each with its own approvers — the row keeps their count, and the document, the
    /// record it changes and the action travel in the row so an approver decides them all.</summary>
    public static async Task<VoucherApproval> HoldDocumentAsync(
        IApplicationDbContext db, Notifier notifier, ICurrentUserService user, string deviceId,
        Guid companyId, string document, Type requestType, string requestJson, ApprovalAction action,
        Guid? targetId, string? targetNumber, DateTime date, decimal amount, string description,
        IReadOnlyList<ApprovalLevel> levels, CancellationToken ct)
    {
        var requester = user.UserId?.ToString() ?? user.Username;
        var held = VoucherApproval.ForDocument(
            companyId, document, requestType.FullName, date, amount,
            description.Length == 0 ? ApprovalDocuments.TitleOf(document) : description, requestJson,
            user.FullName ?? user.Username, deviceId, requester, action, targetId, targetNumber,
            levels.Count);
        held.SetHistory(ApprovalHistory.Add(null, new ApprovalStep(
            0, ActionText(held), user.FullName ?? user.Username, DateTime.UtcNow, null, null)));
        db.VoucherApprovals.Add(held);
        await NotifyLevelAsync(db, notifier, companyId, held, levels[0], requester, ct);
        await db.SaveChangesAsync(requester, ct);
        return held;
    }

    /// <summary>Holds a change to a document that one level of approvers decides.</summary>
    public static Task<VoucherApproval> HoldDocumentAsync(
        IApplicationDbContext db, Notifier notifier, ICurrentUserService user, string deviceId,
        Guid companyId, string document, Type requestType, string requestJson, ApprovalAction action,
        Guid? targetId, string? targetNumber, DateTime date, decimal amount, string description,
        ApprovalLevel level, CancellationToken ct)
        => HoldDocumentAsync(db, notifier, user, deviceId, companyId, document, requestType, requestJson, action,
            targetId, targetNumber, date, amount, description, [level], ct);

    /// <summary>What the approvals page calls what a held request was about.</summary>
    public static string ActionText(VoucherApproval approval) =>
        approval.Document is null
            ? ActionText(approval.Action, approval.Kind, approval.TargetNumber)
            : (approval.Action switch
            {
                ApprovalAction.Change => $"Change {approval.TargetNumber ?? ApprovalDocuments.TitleOf(approval.Document).ToLowerInvariant()}",
                ApprovalAction.Cancel => $"Cancel {approval.TargetNumber ?? ApprovalDocuments.TitleOf(approval.Document).ToLowerInvariant()}",
                ApprovalAction.Delete => $"Delete {approval.TargetNumber ?? ApprovalDocuments.TitleOf(approval.Document).ToLowerInvariant()}",
                _ => $"New {ApprovalDocuments.TitleOf(approval.Document).ToLowerInvariant()}",
            });

    /// <summary>Tells the approvers of one level that a change is waiting, all but the one
    /// who asked. Nobody is told when the company has turned these notices off.</summary>
    public static async Task NotifyLevelAsync(
        IApplicationDbContext db, Notifier? notifier, Guid companyId, VoucherApproval held,
        ApprovalLevel level, string createdBy, CancellationToken ct)
    {
        if (notifier is null || !(await CompanyOptions.LoadAsync(db, companyId, ct))
            .Verification.NotifyVoucherApprovals)
        {
            return;
        }
        // Shown only when there is more than one level, e.g. " (level 2 of 3)".
        var levelText = held.LevelsNeeded > 1
            ? $" (level {held.Level} of {held.LevelsNeeded})"
            : string.Empty;
        var approvers = await ApprovalRules.ApproversAsync(db, companyId, level, ct);
        foreach (var approver in approvers)
        {
            // The requester isn't told about their own request, even when they approve this level.
            if (approver.ToString() == held.CreatedBy)
            {
                continue;
            }

            await notifier.NotifyAsync(
                companyId, approver,
                $"{ActionText(held)} waiting for approval{levelText}",
                $"{held.RequestedBy}: {ActionText(held).ToLowerInvariant()} of Rs {held.Amount:N2} — {held.Description}. " +
                "Approve or reject it in Vouchers › Approvals.",
                "approvals", held.Id, createdBy: createdBy, ct: ct);
        }
    }

    /// <summary>The signed-in user as an approver: their id, their role and their shop
    /// role — taken from their access to the current branch when one is chosen, otherwise
    /// from the user. Null when nobody with a role is signed in.</summary>
    public static async Task<Approver?> MeAsync(
        IApplicationDbContext db, ICurrentUserService user, CancellationToken ct)
    {
        var id = user?.UserId;
        var role = user?.CurrentRole;
        if (id is null || role is null)
        {
            return null;
        }
        // A branch is chosen only when a client is set; otherwise the shop role comes from the
        // user row.
        var here = CurrentCompanyAccessor.ClientId is not null ? CurrentCompanyAccessor.CompanyId : null;
        // No active, undeleted access to the branch gives a null shop role.
        var shopRole = here is null
            ? await db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.ShopRoleId).FirstOrDefaultAsync(ct)
            : await db.BusinessAccess.AsNoTracking()
                .Where(a => a.UserId == id && a.BusinessId == here && a.IsActive && !a.IsDeleted)
                .Select(a => a.ShopRoleId).FirstOrDefaultAsync(ct);
        // A switched-off or deleted shop role no longer makes its members approvers.
        if (shopRole is { } held && !await db.ShopRoles.AsNoTracking().AnyAsync(r => r.Id == held && r.IsActive && !r.IsDeleted, ct))
            shopRole = null;
        return new Approver(id.Value, role.Value, shopRole);
    }

    /// <summary>The level an approval is waiting at, by its rule and amount. A closed
    /// month is the Administrators'. A level the rules no longer name is an empty
    /// level.</summary>
    public static ApprovalLevel LevelOf(CompanyOptions options, VoucherApproval approval)
    {
        // A closed month ignores the amount rules: any Administrator decides it, in one level.
        if (approval.Document == "closed-month")
        {
            return new ApprovalLevel(0, ["role:Administrator"]);
        }
        IReadOnlyList<ApprovalLevel> levels =
            ApprovalRules.Of(options, approval) is { } rule
                ? ApprovalRules.LevelsFor(rule, approval.Amount)
                : [];
        // Level is 1-based: level 1 reads levels[0]. When the rules now name fewer levels (e.g.
        // level 3 of 2), an empty level is returned.
        return approval.Level - 1 < levels.Count ? levels[approval.Level - 1] : new ApprovalLevel(0, null);
    }

    /// <summary>Why <paramref name="me"/> can't decide `approval`'s level, or null when
    /// they can — rejecting withdraws a request, so an approved earlier level doesn't
    /// bar it, and an Administrator is never barred by one.</summary>
    public static string? WhyNot(VoucherApproval approval, ApprovalLevel level, Approver me,
        bool rejecting = false)
    {
        // Checked first, so a requester can neither approve nor reject their own request.
        if (approval.CreatedBy == me.Id.ToString())
        {
            return rejecting
                ? "You entered it: withdraw it by asking an approver to reject it."
                : "You can't approve your own request: another approver must.";
        }
        if (!ApprovalRules.Allows(level, me.Id, me.Role, me.ShopRoleId))
        {
            return "You aren't an approver for this level.";
        }
        // Any earlier step whose decision starts with "Approved" by this user bars approving
        // again. Rejecting, and Administrators, skip this check.
        if (!rejecting && me.Role != UserRole.Administrator &&
            ApprovalHistory.Read(approval.HistoryJson).Any(s =>
                s.ById == me.Id.ToString() && s.Decision.StartsWith("Approved")))
        {
            return "You approved an earlier level: someone else approves this one.";
        }
        return null;
    }

    /// <summary>
    /// A new voucher is named by its kind; Change, Cancel and Delete name the target number.
    /// </summary>
    public static string ActionText(ApprovalAction action, VoucherKind kind, string? number) => action switch
    {
        ApprovalAction.Change => $"Change {number}",
        ApprovalAction.Cancel => $"Cancel {number}",
        ApprovalAction.Delete => $"Delete {number}",
        _ => $"New {VoucherPosting.KindName(kind).ToLowerInvariant()}",
    };

    /// <summary>The request as held, as JSON.</summary>
    public static string Serialize(SaveVoucherCommand request) =>
        JsonSerializer.Serialize(request, Json);

    /// <summary>
    /// Malformed JSON gives null rather than an exception, so a held request that can't be read
    /// back can be handled by the caller.
    /// </summary>
    public static SaveVoucherCommand? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<SaveVoucherCommand>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by Serialize and Deserialize so a held request is read back with the same settings it
    /// was written with: default names, matched case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>One user as the approval rules see them: their id, their branch role and
    /// their shop role.</summary>
    public sealed record Approver(Guid Id, UserRole Role, Guid? ShopRoleId);
}
