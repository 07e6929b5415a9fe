namespace Lornelor.Application.Features.Invoicing;

using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Sales;

/// <summary>Splits an invoice's one whole-document tax figure onto its lines.</summary>
/// <remarks>
/// The complete-invoice <see cref="InvoiceDocumentDto.DiscountAmount" /> is shared out to the lines pro rata
/// to their line totals, the last line taking the remainder. The value excluding tax of a line is its total
/// after that share, and its sales tax is the FBR slab (<c>FbrInvoiceBuilder.CalculateSalesTax</c>) of that
/// value at the line's own <see cref="InvoiceLineDocumentDto.TaxRate" />; a 3rd schedule supply is taxed on
/// its retail value instead. The slabs are then pinned to the invoice's stated
/// <see cref="InvoiceDocumentDto.TaxAmount" />.
/// </remarks>
public static class InvoiceLineTaxes
{
    /// <summary>The label the printable invoice prints in the Rate column of an exempt line.</summary>
    public const string Exempt = "Exempt";

    /// <summary>The per-line rate, value excluding tax and sales tax of an invoice.</summary>
    /// <param name="doc">The invoice document.</param>
    /// <returns>One entry per line, in order.</returns>
    public static IReadOnlyList<InvoiceLineTax> For(InvoiceDocumentDto doc)
    {
        // Denominator for the discount shares. When it is zero, every line but the last gets no
        // share.
        decimal linesTotal = doc.Lines.Sum(l => l.LineTotal);

        // The complete-invoice discount is shared out to every line pro rata to its total.
        decimal cash = Math.Max(0m, doc.DiscountAmount);
        // Running sum of the rounded shares, so the last line takes exactly what is left and the
        // shares always add up to the discount. For example, 10.00 over three lines of 100 gives
        // 3.33, 3.33 and 3.34.
        decimal cashShared = 0m;
        // This is -1 for an invoice with no lines, so nothing is shared and the result is empty.
        int lastIndex = doc.Lines.Count - 1;

        // The selector updates cashShared as it runs, so the sequence must be enumerated exactly
        // once and in order. The list constructor does that here.
        var result = new List<InvoiceLineTax>(doc.Lines.Select((line, index) =>
        {
            // With a zero lines total, the last line bears the whole discount.
            decimal share = index == lastIndex ? cash - cashShared
                : linesTotal == 0m ? 0m : Math.Round(cash * line.LineTotal / linesTotal, 2);
            cashShared += share;

            decimal valueExcludingTax = line.LineTotal - share;
            // A blank rate is taxed at 18%.
            string rate = string.IsNullOrWhiteSpace(line.TaxRate) ? "18%" : line.TaxRate.Trim();

            // An unresolved scenario falls back to the sale type derived from its id.
            string saleType = FbrScenarios.Resolve(line.FbrScenarioId)?.SaleType
                ?? FbrScenarios.SaleTypeOf(line.FbrScenarioId);

            // The slab the FBR build path charges; a 3rd schedule supply is taxed on its retail value.
            decimal taxValue = FbrSaleTypes.IsThirdSchedule(saleType) ? line.RetailValue : valueExcludingTax;
            decimal salesTax = Lornelor.Application.Features.Fbr.FbrInvoiceBuilder.CalculateSalesTax(taxValue, rate);

            // The printed discount is the line's own discount plus its invoice share. The value
            // excluding tax removes only the share.
            return new InvoiceLineTax(line, line.DiscountAmount + share, valueExcludingTax,
                RateLabel(rate, saleType), salesTax, TypeOfSale(saleType), SroNote(line, saleType));
        }));

        // Pin the slabs to the invoice's stated total.
        if (result.Count > 0)
        {
            decimal stated = doc.TaxAmount;

            // Where the slabs miss the stated total by more than a rupee, the stated total is shared out
            // pro rata to the value excluding tax and every line reads the invoice's rate.
            if (Math.Abs(result.Sum(r => r.SalesTax) - stated) > 1m)
            {
                // If the values excluding tax sum to zero, the first line takes the whole stated
                // tax and the rest take none.
                decimal excl = result.Sum(r => r.ValueExcludingTax);
                // Every line, an exempt one included, is relabelled with this one rate, so ByRate
                // then yields a single slab.
                string rate = InvoiceTaxCalculator.FormatRate(doc.SalesTaxPercent);

                decimal remaining = stated;
                for (int i = 0; i < result.Count; i++)
                {
                    // Each line but the last takes its rounded pro-rata part, and the last takes
                    // the remainder so the sum equals the stated tax. For example, 180 over values
                    // of 600 and 400 gives 108.00 and 72.
                    decimal pinned = i == result.Count - 1 || excl == 0m
                        ? remaining : Math.Round(stated * result[i].ValueExcludingTax / excl, 2);
                    remaining -= pinned;
                    result[i] = result[i] with { RateText = rate, SalesTax = pinned };
                }
            }
            else if (result.Sum(r => r.SalesTax) != stated)
            {
                // The remainder rides the last line that bore tax, or the last line where none did.
                int boreTax = result.FindLastIndex(r => r.SalesTax != 0m);
                if (boreTax < 0)
                {
                    boreTax = result.Count - 1;
                }

                // A gap of at most a rupee is absorbed here without relabelling, so in both
                // branches the line taxes sum to the stated tax.
                result[boreTax] = result[boreTax] with
                {
                    SalesTax = result[boreTax].SalesTax + (stated - result.Sum(r => r.SalesTax)),
                };
            }
        }

        return result;
    }

    /// <summary>The tax summary 'At @ Rate' of the printable invoice, one slab per distinct rate.</summary>
    /// <param name="lines">Lines of a <see cref="For" /> analysis.</param>
    /// <returns>One slab per rate, lowest first.</returns>
    /// <remarks>Slabs are combined on the rate text the line is charged at, as <see cref="For" /> has settled it.</remarks>
    public static IReadOnlyList<InvoiceTaxSummary> ByRate(IEnumerable<InvoiceLineTax> lines)
        => lines
            .GroupBy(l => l.RateText)
            .Select(g => new InvoiceTaxSummary(g.Key, g.Key, g.Sum(l => l.ValueExcludingTax), g.Sum(l => l.SalesTax)))
            .OrderBy(s => RateOrder(s.RateText))
            .ToList();

    /// <summary>The tax summary 'At Value' of the printable invoice, one slab per type of sale a line
    /// carries and rate it is charged at.</summary>
    /// <param name="lines">Lines of a <see cref="For" /> analysis.</param>
    /// <returns>One slab per type of sale and rate, lowest rate first.</returns>
    /// <remarks>An exempt slab is labelled with its type of sale alone; any other reads
    /// '{type of sale} @ {rate}'.</remarks>
    public static IReadOnlyList<InvoiceTaxSummary> ByTypeOfSale(IEnumerable<InvoiceLineTax> lines)
        => lines
            .GroupBy(l => (l.TypeOfSale, l.RateText))
            .Select(g => new InvoiceTaxSummary(
                g.Key.RateText == Exempt ? g.Key.TypeOfSale : $"{g.Key.TypeOfSale} @ {g.Key.RateText}",
                g.Key.RateText,
                g.Sum(l => l.ValueExcludingTax), g.Sum(l => l.SalesTax)))
            .OrderBy(s => RateOrder(s.RateText))
            .ToList();

    /// <summary>The Type of Sale of the printable invoice for an FBR scenario's sale type.</summary>
    /// <param name="saleType">The declared sale type, e.g. <c>Goods at standard rate (default)</c>.</param>
    /// <returns>The label: <c>Standard rate</c>, <c>Reduced rate</c>, <c>Zero-rated supply</c>,
    /// <c>Exempt supply</c> or <c>3rd Schedule goods</c>; the sale type itself for any other.</returns>
    public static string TypeOfSale(string saleType)
    {
        string key = saleType.Trim().ToLowerInvariant();
        // Arms are tried in order on the trimmed, lower-cased key. The standard-rate arm matches
        // by prefix, so suffixes such as '(default)' still match. The 3rd schedule test reads the
        // raw sale type.
        return key switch
        {
            _ when key.StartsWith("goods at standard rate") => "Standard rate",
            "goods at reduced rate" => "Reduced rate",
            "goods at zero-rate" => "Zero-rated supply",
            "exempt goods" => "Exempt supply",
            _ when FbrSaleTypes.IsThirdSchedule(saleType) => "3rd Schedule goods",
            _ => saleType.Trim(),
        };
    }

    /// <summary>The Rate column of the printable invoice for a line.</summary>
    /// <param name="rate">The line's rate.</param>
    /// <param name="saleType">The declared sale type.</param>
    /// <returns><c>Exempt</c> for an exempt sale type; otherwise the rate as
    /// <c>FbrScenarios.FormatRate</c> prints it, or as given where it does not parse.</returns>
    private static string RateLabel(string rate, string saleType)
    {
        // 'Exempt goods' is the one type of sale that prints 'Exempt' in the Rate column.
        if (string.Equals(saleType.Trim(), "Exempt goods", StringComparison.OrdinalIgnoreCase))
        {
            // ByTypeOfSale compares against this constant to drop the rate from an exempt slab's
            // label.
            return InvoiceLineTaxes.Exempt;
        }

        // An unparseable rate is printed as given, and RateOrder then sorts it before every
        // numeric rate.
        return FbrInvoiceBuilder.TryParseRatePercent(rate, out decimal percent)
            ? FbrScenarios.FormatRate(percent)
            : rate;
    }

    /// <summary>The Reductions and SROs of the printable invoice: the SRO a line is declared against.</summary>
    /// <param name="line">The invoice line.</param>
    /// <param name="saleType">The scenario's declared sale type.</param>
    /// <returns>The SRO schedule number, followed by " · S.No. " and the item serial number where there is
    /// one, or <c>null</c> for a line declared against no SRO.</returns>
    private static string? SroNote(InvoiceLineDocumentDto line, string saleType)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(line.SroScheduleNo))
        {
            // A serial number without a schedule number is not printed. For example, schedule 'X'
            // with serial '5' gives 'X · S.No. 5'.
            string? number = string.IsNullOrWhiteSpace(line.SroItemSerialNo) ? null : "S.No. " + line.SroItemSerialNo.Trim();
            parts.Add(number is null ? line.SroScheduleNo.Trim() : line.SroScheduleNo.Trim() + " · " + number);
        }

        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Sort order for a rate: the lowest parseable printed rate first, every other rate before them.</summary>
    /// <param name="rateText">The rate label.</param>
    /// <returns>The rate, or <c>-1</c> for a non-numeric label.</returns>
    private static decimal RateOrder(string rateText)
        => FbrInvoiceBuilder.TryParseRatePercent(rateText, out decimal percent) ? percent : -1m;
}
