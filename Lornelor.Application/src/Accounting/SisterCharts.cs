using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The outcome of one chart this masterfile's owner shared with a sister business — the sister's name, whether
/// it landed, and a short note.
/// </summary>
public sealed record ShareAccountResultDto(Guid BusinessId, string Business, bool Done, string Message);

/// <summary>
/// Takes the chart of accounts this masterfile has on this business and puts copies of it into the businesses its
/// owner also belongs to. A copy arrives as it left here: the same tree, the same names, each line's own
/// business / NTN / address / contact; only the books themselves stay behind. Who can do this is decided from the
/// business's switches, at the top of <see cref="CompanyOptions"/>.
///
/// The businesses offered here are those of the caller's own client, and what somebody can do in each one is read
/// with <see cref="AccountAccess.InBusinessAsync"/>.
/// </summary>
public static class SisterCharts
{
    // Per-line outcomes, worded once, here.
    public const string Added = "Will be added";
    public const string Same = "Already here";
    public const string Clash = "Code used here by another name";

    /// <summary>The reason this business won't share its chart — or <c>null</c> when it may.</summary>
    internal static string? SwitchedOff(CompanyOptions options) =>
        options.Features.ShareChart
            ? null
            : "Sharing the chart with sister businesses is switched off (Company Settings › Accounts).";

    /// <summary>
    /// Every business the caller belongs to, as a user of this client, other than the one they are looking at,
    /// where the caller is an Admin or a Manager.
    /// </summary>
    internal static async Task<List<SisterBusinessDto>> ListAsync(
        IApplicationDbContext db, ICurrentUserService me, CancellationToken ct)
    {
        // No business in scope or no signed-in user gives an empty list, not an error.
        if (!TenantScope.TryGetCompanyId(out var here) || me.UserId is not { } userId)
        {
            return [];
        }

        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
        // A user with no client has no sister businesses.
        if (user?.ClientId is not { } clientId)
        {
            return [];
        }

        // Global query filters are off here, so the deleted check is made by hand.
        var theirs = await db.Companies.AsNoTracking()
            .IgnoreQueryFilters()
            .Where(c => c.ClientId == clientId && c.Id != here && !c.IsDeleted)
            .OrderBy(c => c.Name)
            .Select(c => new { c.Id, c.Name, c.Code })
            .ToListAsync(ct);

        var sisters = new List<SisterBusinessDto>();
        foreach (var c in theirs)
        {
            // What the caller may do in that business, resolved now.
            var access = await AccountAccess.InBusinessAsync(db, user, c.Id, ct);
            // A null access fails this pattern, so businesses where the caller has no access are
            // left out.
            if (access is { Role: UserRole.Admin or UserRole.Manager })
            {
                sisters.Add(new SisterBusinessDto(c.Id, c.Name, c.Code));
            }
        }

        return sisters;
    }

    /// <summary>The chart of the named business, whole.</summary>
    internal static async Task<List<ChartOfAccount>> AccountsOfAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // The reads go to the business named here, not to whichever business the request is in.
        using (CurrentCompanyAccessor.Push(companyId, CurrentCompanyAccessor.ClientId))
        {
            return await db.ChartOfAccounts.AsNoTracking()
                .Where(a => a.CompanyId == companyId && !a.IsDeleted)
                .ToListAsync(ct);
        }
    }

    /// <summary>Accounts ordered top-down: every account after its parent.</summary>
    internal static List<ChartOfAccount> TopDown(List<ChartOfAccount> accounts)
    {
        // ToDictionary throws if two accounts share an id.
        var byId = accounts.ToDictionary(a => a.Id);
        return accounts.OrderBy(a =>
        {
            var depth = 0;
            var parent = a.ParentAccountId;
            // Depth counts ancestors in this chart: top 0, child 1, grandchild 2. A parent id not
            // in the list ends the count, and 20 stops a parent loop.
            while (parent is { } p && byId.TryGetValue(p, out var up) && depth < 20)
            {
                depth++;
                parent = up.ParentAccountId;
            }

            return depth;
        }).ThenBy(a => a.Code, StringComparer.Ordinal).ToList();
    }

    /// <summary>The code of this account's parent in the chart it came from — <c>null</c> at the top.</summary>
    internal static string? ParentCode(ChartOfAccount account, IReadOnlyDictionary<Guid, ChartOfAccount> byId) =>
        account.ParentAccountId is { } parent && byId.TryGetValue(parent, out var p) ? p.Code : null;

    /// <summary>The details an account carries from one business to another — every detail but its books.</summary>
    internal static AccountMasterDetails DetailsOf(ChartOfAccount account) => new(
        account.Alias,
        account.PrintName,
        account.Address,
        account.City,
        account.Country,
        account.Phone,
        account.Mobile,
        account.Email,
        account.ContactPerson,
        account.Ntn,
        account.Strn);

    /// <summary>
    /// Puts one account — and whatever chain of parents it needs — into the target business.
    /// Returns an error message when it can't, else <c>null</c>.
    /// </summary>
    internal static async Task<string?> AddWithParentsAsync(
        ISender sender, IApplicationDbContext db, Guid target, ChartOfAccount account,
        IReadOnlyDictionary<Guid, ChartOfAccount> sourceById,
        Dictionary<string, ChartOfAccount> targetByCode, CancellationToken ct)
    {
        // The parent goes in first — a chart never holds one without the other, and the target's parents are added
        // from here rather than asked of the caller a second time. 20 is the bound on how deep a chart nests; it
        // stops a malformed parent loop from going round.
        var chain = new List<ChartOfAccount>();
        // Walks up from the account until it meets a code the target already holds, or 20 steps.
        // For 4110 under 4100 under 4000, with only 4000 in the target, the chain is 4110, 4100.
        // If the account's own code is already there, the chain is empty and null comes back with
        // nothing saved.
        for (var a = account; a is not null && chain.Count < 20; a = a.ParentAccountId is { } pid && sourceById.TryGetValue(pid, out var p) ? p : null)
        {
            if (targetByCode.ContainsKey(a.Code))
            {
                break;
            }
            chain.Add(a);
        }

        // Topmost first, so each line is saved after its parent: 4100, then 4110.
        chain.Reverse();
        foreach (var line in chain)
        {
            // Parents are matched by code, because the target's copy has its own id, not the
            // source's.
            var parent = ParentCode(line, sourceById) is { } code && targetByCode.TryGetValue(code, out var up)
                ? up.Id : (Guid?)null;
            // A parent absent here is a parent that wasn't given a place in the target earlier — an error case,
            // reported on the account that needed it.
            if (ParentCode(line, sourceById) is { } missing && parent is null)
            {
                // Lines earlier in this chain are already saved and stay saved.
                return "its group " + missing + " isn't there";
            }

            var result = await sender.Send(new SaveAccountCommand(
                null, parent, line.Code, line.Name, line.IsGroup, line.AccountType, line.IsActive, DetailsOf(line)), ct);

            // The save's own message is passed straight on.
            if (result.IsFailure)
            {
                // As above, the lines saved before this one remain in the target.
                return result.Error;
            }

            // The parent the next line reads under must be the copy that exists now, with the id it now has.
            var done = await db.ChartOfAccounts.AsNoTracking().FirstAsync(x => x.Id == result.Value, ct);
            // This also updates the caller's map, so later accounts find these parents instead of
            // adding them again.
            targetByCode[done.Code] = done;
        }

        return null;
    }
}

/// <summary>Every sister business the caller may share the chart with.</summary>
public record GetSisterBusinessesQuery : IRequest<Result<IReadOnlyList<SisterBusinessDto>>>;

public sealed class GetSisterBusinessesQueryHandler
    : IRequestHandler<GetSisterBusinessesQuery, Result<IReadOnlyList<SisterBusinessDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;

    public GetSisterBusinessesQueryHandler(IApplicationDbContext db, ICurrentUserService me)
        => (_db, _me) = (db, me);

    public async Task<Result<IReadOnlyList<SisterBusinessDto>>> Handle(GetSisterBusinessesQuery request, CancellationToken ct)
    {
        // A business that doesn't share its chart offers no sisters.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<SisterBusinessDto>>();
        }

        // Only the switch of the business in scope is read; the sisters' own settings are not.
        if (SisterCharts.SwitchedOff(await CompanyOptions.LoadAsync(_db, companyId, ct)) is not null)
        {
            // Switched off is still a success, just with nothing to offer.
            return Result.Success<IReadOnlyList<SisterBusinessDto>>(Array.Empty<SisterBusinessDto>());
        }

        return Result.Success<IReadOnlyList<SisterBusinessDto>>(await SisterCharts.ListAsync(_db, _me, ct));
    }
}
