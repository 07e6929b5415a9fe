namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Settings for a Purchase Invoice — the rare behind-the-scenes numbers, none of
/// them used for every bill:
///
///   Add to cost  — further tax, advance tax (amount, % and section),
///                  bill-level charges.
///   Less         — cash discount (amount and %).
///   Round off    — a small adjustment of the bill total.
///
/// Bookkeeping only, stamped on the bill record: the order, challan and builty
/// numbers, the transporter, and the pass date.
/// </summary>
public sealed record PurchaseBillExtras(
    decimal CashDiscount = 0,
    decimal CashDiscountPercent = 0,
    decimal FurtherTax = 0,
    decimal FurtherTaxPercent = 0,
    decimal AdvanceTax = 0,
    decimal AdvanceTaxPercent = 0,
    string? AdvanceTaxSection = null,
    string? OrderNumber = null,
    string? DeliveryChallanNumber = null,
    string? BuiltyNumber = null,
    string? Transporter = null,
    DateTime? PassDate = null,
    decimal RoundOff = 0,
    IReadOnlyList<Inventory.LandedCharge>? Charges = null)
{
    /// <summary>Bill-level cost charges, if any.</summary>
    public IReadOnlyList<Inventory.LandedCharge> ChargesOrNone =>
        Charges ?? Array.Empty<Inventory.LandedCharge>();

    /// <summary>Net cost addition from bill-level tax and fees (FST + ATL + Round Off - Discount).</summary>
    public decimal NetAddition => FurtherTax + AdvanceTax + RoundOff - CashDiscount;

    /// <summary>Restore PurchaseBillExtras from a PurchaseInvoice domain entity.</summary>
    public static PurchaseBillExtras Of(
        Domain.Entities.PurchaseInvoice bill,
        IReadOnlyList<Inventory.LandedCharge>? charges = null) =>
        new(bill.DiscountAmount, bill.DiscountPercent,
            bill.FurtherTaxAmount, bill.FurtherTaxPercent,
            bill.AdvanceTaxAmount, bill.AdvanceTaxPercent, bill.AdvanceTaxSection,
            bill.OrderNumber, bill.DeliveryChallanNumber, bill.BuiltyNumber,
            bill.Transporter, bill.PassDate, bill.RoundOffAmount,
            charges is { Count: > 0 } ? charges : null);

    /// <summary>Round-off is a small trim, so it stays small.</summary>
    public const decimal MaxRoundOff = 1000m;
}

/// <summary>
/// Spread a total across bill lines in proportion to each line's basic amount,
/// rounded to 2dp — letting the remainder fall to the LAST line, so the spread
/// always sums to exactly the total to the paisa.
/// If all basics are zero there is nothing to weigh by, so the figure splits evenly.
/// </summary>
public static class PurchaseCosts
{
    /// <summary>
    /// Returns one share per amount, in the same order. A negative total, such as a discount,
    /// spreads the same way.
    /// </summary>
    public static IReadOnlyList<decimal> Spread(IReadOnlyList<decimal> amounts, decimal total)
    {
        var sum = amounts.Sum();
        var shares = new decimal[amounts.Count];
        // With no lines there is nothing to carry the total, so an empty list comes back.
        if (amounts.Count == 0) return shares;

        var assigned = 0m;
        for (var i = 0; i < amounts.Count; i++)
        {
            // The last share takes whatever is left, so rounding never loses or adds a cent: 100
            // over basics 1, 1, 1 gives 33.33, 33.33 and 33.34. Math.Round here rounds midpoints
            // to even.
            shares[i] = i == amounts.Count - 1
                ? total - assigned
                : sum == 0m
                    ? Math.Round(total / amounts.Count, 2)
                    : Math.Round(total * amounts[i] / sum, 2);
            // This adds up the rounded shares, not the exact ones, so the last line absorbs all
            // the accumulated rounding.
            assigned += shares[i];
        }
        return shares;
    }
}
