using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// How a posting is authorised. Which vouchers need sign-off, and from whom, is settled in
/// <see cref="CompanyOptions"/>. When Approvals is off, no rule applies.
/// </summary>
public static class ApprovalRules
{
    /// <summary>The reserved people an approver may be — everyone holding that built-in role.
    /// A shop role is <c>shoprole:{id}</c>; a person is <c>user:{id}</c>.</summary>
    public const string Administrators = "role:Administrator";
    public const string Managers = "role:Manager";

    /// <summary>Levels beyond this are ignored.</summary>
    public const int MaxLevels = 5;

    /// <summary>How a person and a shop role are written in an approver list.</summary>
    public static string User(Guid id) => $"user:{id}";
    /// <summary>
    /// Allows and WhoAsync match these exact strings, so the prefix and the Guid format must stay
    /// as written here.
    /// </summary>
    public static string ShopRole(Guid id) => $"shoprole:{id}";

    /// <summary>The rule that covers a kind of voucher — no document rules considered. With approvals on
    /// but no voucher rules set, any administrator or manager approves above the company's limit.</summary>
    public static VoucherApprovalRule? For(CompanyOptions options, VoucherKind kind)
    {
        // With approvals off, nothing needs sign-off, whatever rules are stored.
        if (!options.Features.Approvals) return null;

        // Only kind rules count here, so a company with document rules alone still gets the
        // default: one level from ApprovalAbove, approvable by administrators and managers.
        if (!HasVoucherRules(options))
            return new VoucherApprovalRule(kind, true, false,
                new() { new(options.Features.ApprovalAbove, new() { Administrators, Managers }) }, null);

        // The first rule for the kind wins. One switched off or with no levels lets vouchers of
        // that kind post without approval, with no fallback to the default.
        var rule = options.VoucherApprovalRules.FirstOrDefault(r => r.Document == null && r.Kind == kind);
        return rule is { On: true, Levels.Count: > 0 } ? rule : null;
    }

    /// <summary>The rule on a document, if its setup has one and it applies.</summary>
    public static VoucherApprovalRule? ForDocument(CompanyOptions options, string document)
    {
        if (!options.Features.Approvals) return null;
        // Rules may be null here. A document without its own rule gets none, not its kind's rule.
        var rule = options.VoucherApprovalRules?.FirstOrDefault(r => r.Document == document);
        return rule is { On: true, Levels.Count: > 0 } ? rule : null;
    }

    /// <summary>The rule that would be governing a given approval — a document's, else its kind's.</summary>
    public static VoucherApprovalRule? Of(CompanyOptions options, VoucherApproval approval)
        => approval.Document is { } d ? ForDocument(options, d) : For(options, approval.Kind);

    public static bool HasVoucherRules(CompanyOptions options)
        => options.VoucherApprovalRules?.Any(r => r.Document is null) == true;

    /// <summary>The levels a voucher of this amount needs — those at or below it, in order — taken from
    /// the first <see cref="MaxLevels"/> levels of the rule.</summary>
    public static IReadOnlyList<ApprovalLevel> LevelsFor(VoucherApprovalRule rule, decimal amount)
        => (rule.Levels ?? new List<ApprovalLevel>()).Take(MaxLevels).OrderBy(l => l.From).Where(l => amount >= l.From).ToList();

    /// <summary>Whether a user may approve `level`: they name themselves, or name a role they hold for a
    /// shop they work in. A business owner always may; with no one named, only a manager may.</summary>
    public static bool Allows(ApprovalLevel level, Guid userId, UserRole role, Guid? shopRoleId)
        => role == UserRole.BusinessOwner || (level.Approvers?.Count > 0
            ? level.Approvers.Any(w => (w == Administrators && role == UserRole.BusinessOwner)
                || (w == Managers && role == UserRole.Manager)
                || (shopRoleId is { } r && w == ShopRole(r))
                || w == User(userId))
            : role == UserRole.Manager);

    /// <summary>Who could approve a level, as user ids — by the rules above.</summary>
    public static async Task<List<Guid>> ApproversAsync(IApplicationDbContext db, Guid companyId, ApprovalLevel level, CancellationToken ct)
        => (await AccountAccess.PeopleInAsync(db, companyId, ct))
            .Where(u => Allows(level, u.Id, u.Role, u.ShopRoleId)).Select(u => u.Id).ToList();

    /// <summary>A readable line naming who can approve a level. Where a level has no one named,
    /// that is any administrator or manager.</summary>
    public static async Task<string> WhoAsync(IApplicationDbContext db, Guid companyId, ApprovalLevel level, CancellationToken ct)
    {
        if (level.Approvers?.Count is not > 0) return "any administrator or manager";
        var names = new List<string>();
        foreach (var word in level.Approvers)
        {
            // Unrecognised or unparseable words are skipped. Each shop role or user costs one
            // query, and a missing row reads as "a role" or "a user".
            if (word == Administrators) names.Add("any administrator");
            else if (word == Managers) names.Add("any manager");
            else if (word.StartsWith("shoprole:") && Guid.TryParse(word["shoprole:".Length..], out var roleId))
                names.Add(await db.ShopRoles.AsNoTracking().Where(r => r.Id == roleId).Select(r => r.Name).FirstOrDefaultAsync(ct) ?? "a role");
            else if (word.StartsWith("user:") && Guid.TryParse(word["user:".Length..], out var userId))
                names.Add(await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName).FirstOrDefaultAsync(ct) ?? "a user");
        }
        // With no word recognised, only the business owner remains, who may always approve; the
        // text names that as an administrator.
        return names.Count == 0 ? "an administrator" : string.Join(", ", names);
    }

    /// <summary>The figure a voucher is judged by — for a journal, the sum of its debits.</summary>
    public static decimal AmountOf(Voucher voucher) => voucher.Kind == VoucherKind.Journal
        ? voucher.Lines.Where(l => !l.IsDeleted).Sum(l => l.DebitAmount)
        : voucher.Amount;
}
