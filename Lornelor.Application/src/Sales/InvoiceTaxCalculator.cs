namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Composes the tax buckets of a sales invoice from the same percentages the POS
/// already lets the operator set. Kept here, and not left inside the panel, so
/// the full Add Invoice window computes the invoice taxes the same way.
///
/// The withholding base is the taxable value plus every above-the-line tax
/// (SalesTax + FurtherTax + Fed).
/// </summary>
public static class InvoiceTaxCalculator
{
    /// <summary>Percent of <paramref name="baseAmount" />, rounded to paisa.</summary>
    public static decimal AmountFromPercent(decimal baseAmount, decimal percent)
    {
        // Negative base or percent counts as zero, and halves round away from zero: 1234.50 at 17%
        // is 209.865, stored as 209.87.
        return decimal.Round(Math.Max(0m, baseAmount) * Math.Max(0m, percent) / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The percent a typed amount represents, to four places so converting it back
    /// with <see cref="AmountFromPercent" /> reproduces the amount.
    /// </summary>
    public static decimal PercentFromAmount(decimal baseAmount, decimal amount)
    {
        // A zero or negative base yields 0 rather than dividing by zero. For example, 209.87 on
        // 1234.50 gives 17.0004, and AmountFromPercent turns that back into 209.87.
        return baseAmount <= 0m ? 0m : decimal.Round(Math.Max(0m, amount) / baseAmount * 100m, 4);
    }

    /// <summary>
    /// The percent to store for one row of the bill summary grid: the percent the
    /// operator typed when there is one, otherwise the percent the amount represents.
    /// </summary>
    public static decimal ResolvePercent(decimal percent, decimal amount, decimal baseAmount)
    {
        // A typed percent wins even when an amount is also set. Only a zero percent falls back to
        // the amount.
        return percent != 0m ? percent : PercentFromAmount(baseAmount, amount);
    }

    /// <summary>
    /// The rate as it reads in an invoice description — "GST" against "GST (18%)".
    /// Whole rates carry no decimals, sub-rates keep what the operator typed.
    /// </summary>
    public static string FormatRate(decimal percent)
    {
        decimal rate = decimal.Round(Math.Max(0m, percent), 2);
        // The rate is rounded to two places first, so 18.00 reads "18%", 12.5 reads "12.5%" and
        // 17.0004 reads "17%". A negative rate shows as "0%".
        return rate == decimal.Truncate(rate) ? $"{rate:0}%" : $"{rate:0.##}%";
    }

    /// <summary>A tax line's label with its rate, so the invoice shows what was charged.</summary>
    public static string LabelWithRate(string name, decimal percent)
    {
        // A zero or negative rate leaves the name bare, with no "(0%)".
        return percent > 0m ? $"{name} ({FormatRate(percent)})" : name;
    }

    /// <summary>
    /// The discount comes off the line total before the other taxes, and every bucket is rounded on
    /// its own. With 1000, 10% discount, 18% sales tax, 3% further tax and 1% withholding: 100 off,
    /// 900 value, 162 and 27 tax, 10.89 withholding on 1089, so 1099.89 net.
    /// </summary>
    public static InvoiceAmounts Compute(
        decimal lineTotal,
        decimal discountPercent,
        decimal salesTaxPercent,
        decimal furtherTaxPercent,
        decimal fedPercent,
        decimal withholdingPercent)
    {
        var discount = AmountFromPercent(lineTotal, discountPercent);
        // A discount over 100% leaves a zero taxable value, never a negative one.
        var valueExcluding = Math.Max(0m, lineTotal - discount);
        var salesTax = AmountFromPercent(valueExcluding, salesTaxPercent);
        var furtherTax = AmountFromPercent(valueExcluding, furtherTaxPercent);
        var fed = AmountFromPercent(valueExcluding, fedPercent);
        var withholding = AmountFromPercent(valueExcluding + salesTax + furtherTax + fed, withholdingPercent);

        return new InvoiceAmounts(
            lineTotal,
            discount,
            valueExcluding,
            salesTax,
            furtherTax,
            fed,
            withholding,
            valueExcluding + salesTax + furtherTax + fed + withholding);
    }

    /// <summary>
    /// The figure a tax invoice is sold for: the invoice amount plus every tax bucket
    /// — the above-the-line ones and the trailing advance tax — less the discount.
    /// </summary>
    public static decimal GrandTotal(
        decimal subTotal,
        decimal salesTaxAmount,
        decimal furtherTaxAmount,
        decimal fedAmount,
        decimal advanceTaxAmount,
        decimal discountAmount)
    {
        return Math.Max(0m, subTotal + salesTaxAmount + furtherTaxAmount + fedAmount + advanceTaxAmount - discountAmount);
    }

    /// <summary>
    /// Stamps the composed buckets on a sales invoice. When any percent is set, or no
    /// amount is set, the percents are stored; when only amounts are set they are
    /// stored as typed.
    /// </summary>
    public static void ApplyToInvoice(
        Lornelor.Domain.Entities.SalesInvoice invoice,
        decimal salesTaxPercent,
        decimal furtherTaxPercent,
        decimal fedPercent,
        decimal advanceTaxPercent,
        decimal discountPercent,
        decimal salesTaxAmount,
        decimal furtherTaxAmount,
        decimal fedPayableAmount,
        decimal advanceTaxAmount,
        decimal discountAmount,
        string modifiedBy)
    {
        var anyPercent = salesTaxPercent != 0m || furtherTaxPercent != 0m || fedPercent != 0m || advanceTaxPercent != 0m || discountPercent != 0m;
        var anyAmount = salesTaxAmount != 0m || furtherTaxAmount != 0m || fedPayableAmount != 0m || advanceTaxAmount != 0m || discountAmount != 0m;
        // Typed amounts are dropped whenever any percent is non-zero. When everything is zero,
        // zero percents are stored.
        if (anyPercent || !anyAmount)
        {
            invoice.SetTaxPercents(salesTaxPercent, furtherTaxPercent, fedPercent, advanceTaxPercent, discountPercent, modifiedBy);
            return;
        }

        invoice.SetExtendedTaxes(salesTaxAmount, furtherTaxAmount, fedPayableAmount, advanceTaxAmount, discountAmount, modifiedBy);
    }
}

public sealed record InvoiceAmounts(
    decimal LineTotal,
    decimal CashDiscount,
    decimal ValueExcludingSalesTax,
    decimal SalesTax,
    decimal FurtherTax,
    decimal Fed,
    decimal Withholding,
    decimal NetTotal);
