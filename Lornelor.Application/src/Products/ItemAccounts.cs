using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

/// <summary>The per‑item accounting accounts (additive, gated by **ExtraItemFields**). When a
/// product carries its own **SalesAccountCode**, the sale's revenue credit is split onto the
/// item's own account. The credits sum back to the same net, so every figure stays consistent.
/// With the flag off, or no item account, it is the single Cr 4101001 (Sales Revenue).</summary>
public static class ItemAccounts
{
    public static readonly Lornelor.Domain.Enums.AccountType[] SalesTypes = [Lornelor.Domain.Enums.AccountType.Income];
    public static readonly Lornelor.Domain.Enums.AccountType[] PurchaseTypes = [Lornelor.Domain.Enums.AccountType.Expense, Lornelor.Domain.Enums.AccountType.CostOfSales];

    /// <summary>Whether the code names an active, non-group account of the company of one of the
    /// given types — the only accounts an item may carry as its own.</summary>
    public static Task<bool> UsableAsync(
        IApplicationDbContext db, Guid companyId, string code,
        IReadOnlyCollection<Lornelor.Domain.Enums.AccountType> types, CancellationToken ct) =>
        db.ChartOfAccounts.AsNoTracking()
            .AnyAsync(a => a.CompanyId == companyId && a.Code == code
                           && !a.IsDeleted && !a.IsGroup && a.IsActive && types.Contains(a.AccountType), ct);

    /// <summary>The revenue lines for a sale of net N, restating N as split per line. Per distinct
    /// item account (grouped, rounded 2dp, reconciled so the credits sum to **exactly** N) when the
    /// flag is on; lines without a usable item account go to 4101001. Otherwise one Cr 4101001
    /// for N.</summary>
    public static async Task<List<JournalLineRequest>> RevenueLinesAsync(
        IApplicationDbContext db, Guid companyId, IEnumerable<SalesInvoiceLine> lines,
        decimal net, CancellationToken ct)
    {
        var fallback = new List<JournalLineRequest> { new("4101001", 0, net) };
        // A zero or negative net is never split.
        if (net <= 0) return fallback;
        var opt = await Company.CompanyOptions.LoadAsync(db, companyId, ct);
        if (!opt.Features.ExtraItemFields) return fallback;

        var ls = lines.ToList();
        var ids = ls.Select(l => l.ProductId).Where(id => id != Guid.Empty).Distinct().ToList();
        var own = await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && ids.Contains(p.Id) && p.SalesAccountCode != null)
            .Select(p => new { p.Id, p.SalesAccountCode })
            .ToDictionaryAsync(p => p.Id, p => p.SalesAccountCode!, ct);
        if (own.Count == 0) return fallback;

        var codes = own.Values.Distinct().ToList();
        var usable = (await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && codes.Contains(a.Code)
                        && !a.IsDeleted && !a.IsGroup && a.IsActive && a.AccountType == Lornelor.Domain.Enums.AccountType.Income)
            .Select(a => a.Code).ToListAsync(ct)).ToHashSet();

        var whole = ls.Sum(l => l.LineTotal);
        // Guards the division below, since a zero or negative line total cannot be apportioned.
        if (whole <= 0) return fallback;
        // Each group gets net × group total / whole, rounded to 2dp. Lines whose product has no
        // code, or a code that is not an active, non-group Income account, share 4101001. Groups
        // that round to zero are dropped.
        var split = ls.GroupBy(l => own.TryGetValue(l.ProductId, out var c) && usable.Contains(c) ? c : "4101001")
            .Select(g => (Code: g.Key, Amt: Math.Round(net * g.Sum(l => l.LineTotal) / whole, 2, MidpointRounding.AwayFromZero)))
            .Where(s => s.Amt != 0).OrderByDescending(s => s.Amt).ToList();
        if (split.Count == 0) return fallback;
        // Puts the rounding remainder on the largest credit so the credits sum to exactly net: a
        // net of 100 split three equal ways rounds to 33.33 each, and the first gets 33.34.
        split[0] = (split[0].Code, split[0].Amt + net - split.Sum(s => s.Amt));
        return split.Select(s => new JournalLineRequest(s.Code, 0, s.Amt)).ToList();
    }
}
