using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using Lornelor.Domain.Entities;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

/// <summary>One cost on a landed-cost voucher — an added charge, or a sales-tax credit.</summary>
/// <remarks>
///     Every charge is an unpaid bill, so it credits a payable — normally the supplier's own
///     account. <c>SupplierId</c> and <c>BillNumber</c> carry that payable's detail down
///     to the ledger line, so the supplier's age and balance reconcile and the bill can later be
///     settled by the payment it came with.
/// </remarks>
public sealed record LandedCharge(
    string Description,
    decimal Amount,
    string CreditAccountCode,
    Guid? SupplierId = null,
    string? Supplier = null,
    string? BillNumber = null,
    DateTime? BillDate = null,
    decimal SalesTax = 0,
    bool SalesTaxClaimable = true)
{
    /// <summary>What the charge adds to a product's cost base — the whole bill when the sales
    /// tax is NOT claimable as input, since then the tax is a cost too.</summary>
    public decimal ToCost => Amount + (SalesTaxClaimable ? 0 : SalesTax);

    /// <summary>The input tax the charge is claimable on — nothing when not claimable.</summary>
    public decimal InputTax => SalesTaxClaimable ? SalesTax : 0;

    /// <summary>Amount payable on the bill credited to <c>CreditAccountCode</c>.</summary>
    public decimal Payable => Amount + SalesTax;
}

/// <summary>Reads the charges persisted on a landed-cost voucher.</summary>
public static class LandedCharges
{
    /// <summary>
    /// Null, blank or a JSON null gives an empty list; malformed JSON throws.
    /// </summary>
    public static List<LandedCharge> Read(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? new List<LandedCharge>()
            : JsonSerializer.Deserialize<List<LandedCharge>>(json) ?? new List<LandedCharge>();

    /// <summary>
    ///     The charges on any document owed to a supplier, across vouchers.
    /// </summary>
    /// <remarks>
    ///     Matches on the charge's own <c>SupplierId</c>, not which account it credited — a
    ///     supplier's account may be unset, so an account lookup would silently miss a bill that
    ///     was posted correctly. Stored JSON is only matched coarsely first (contains the
    ///     supplier id text), then filtered exactly.
    /// </remarks>
    public static async Task<List<(LandedCost Doc, List<LandedCharge> Mine)>> OwedToAsync(
        IApplicationDbContext db, Guid companyId, Guid supplierId, bool withCancelled, CancellationToken ct)
    {
        // Guid.ToString() and System.Text.Json both write the lowercase hyphenated form, so this
        // text can match the stored id inside the database query.
        var key = supplierId.ToString();
        // Ignoring query filters also drops any global filters, so the company is matched
        // explicitly either way.
        var q = (withCancelled ? db.LandedCosts.IgnoreQueryFilters() : db.LandedCosts.Where(l => !l.IsDeleted))
            .AsNoTracking().Where(l => l.CompanyId == companyId && l.ChargesJson.Contains(key));
        var docs = await q.ToListAsync(ct);

        // The coarse match can hit the id elsewhere in the JSON, so documents with no exact
        // SupplierId match are dropped here.
        return docs
            .Select(d => (Doc: d, Mine: Read(d.ChargesJson).Where(c => c.SupplierId == supplierId).ToList()))
            .Where(x => x.Mine.Count > 0)
            .ToList();
    }
}
