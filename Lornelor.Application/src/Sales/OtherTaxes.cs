namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Splits a sale's extra NON-deductive taxes — Further Tax, Advance Tax and the
/// Federal Excise Duty — into the portion attributable to the goods on a line
/// and the taxes themselves. The sale carries these as whole-document figures,
/// so they are apportioned across the lines in proportion to their value;
/// a zero-value line takes none.
/// </summary>
public sealed record OtherTaxes(decimal FurtherTax, decimal Fed, decimal AdvanceTax)
{
    public decimal Total => FurtherTax + Fed + AdvanceTax;

    /// <summary>The portion of the sale's extra taxes attributable to goods worth
    /// <paramref name="goods"/> — the line's net value, excluding sales tax.</summary>
    public static OtherTaxes Share(Lornelor.Domain.Entities.SalesInvoice sale, decimal goods)
    {
        var net = sale.ValueExcludingSalesTax;
        // A non-positive net would divide by zero or flip the sign, so it yields no taxes.
        if (net <= 0 || goods <= 0) return new OtherTaxes(0, 0, 0);
        // Capped at 1 so a line never takes more than the whole taxes. For example, goods 250 of
        // net 1000 gives 0.25, and a further tax of 40 becomes 10.00.
        var s = Math.Min(1m, goods / net);
        return new OtherTaxes(
            Math.Round(sale.FurtherTaxAmount * s, 2, MidpointRounding.AwayFromZero),
            Math.Round(sale.FedPayableAmount * s, 2, MidpointRounding.AwayFromZero),
            Math.Round(sale.AdvanceTaxAmount * s, 2, MidpointRounding.AwayFromZero));
    }
}
