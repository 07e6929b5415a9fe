using Lornelor.Application.Common;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Who is doing the withholding on a sales tax bill — the <c>SalesTaxAgent</c> that the
/// 11th Schedule hangs off.
/// </summary>
public static class SalesTaxAgent
{
    /// <summary>A company.</summary>
    public const string Company = "Company";

    /// <summary>An AOP or an individual. Withholds nothing from an Active supplier.</summary>
    public const string AopOrIndividual = "AOP or individual";

    /// <summary>The Government. Withholds the whole tax from a supplier not Active.</summary>
    public const string Government = "Government";

    /// <summary>
    /// Used to check the configured agent. Any other value is read as Company.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        [Company, AopOrIndividual, Government];
}

/// <summary>One purchase bill, for withholding on a voucher paid against it.</summary>
/// <param name="BillId">The bill.</param>
/// <param name="Applied">What's being applied against it on this payment.</param>
public sealed record StWithholdingBill(Guid BillId, decimal Applied);

/// <summary>The sales tax withheld on a payment, and the line it came from.</summary>
public sealed record StWithholdingResult(decimal? Amount, string Basis);

/// <summary>
/// The totals of one sales tax bill, split the way the 11th Schedule reads. The bill carries
/// the two sums the schedule subtracts: third schedule value and third schedule tax.
/// </summary>
public sealed record StWithholdingBillFigures(
    decimal Total,
    decimal ValueExclTax,
    decimal SalesTax,
    decimal ThirdScheduleValue,
    decimal ThirdScheduleTax,
    decimal Applied);

/// <summary>
/// The withholding a sales tax bill is settled with, off the 11th Schedule
/// (Section 50(3)), per the supplier's sales tax ATL status.
///
/// A third schedule line is not adjustable. So the tax withheld and the value the rate
/// applies to both read only the bill's non‑third schedule goods. And a bill paid part by
/// part is withheld part by part: the application is read against the bill's total, and
/// the tax withheld is the share of the tax that application covers.
/// </summary>
public static class SalesTaxWithholding
{
    /// <summary>
    /// The amount withheld on a payment, over every bill it's applied to, and a label for
    /// where it came from. <paramref name="supplierActive"/>
    /// is the supplier's sales tax ATL status: true Active, false not, null unknown — and
    /// unknown is not false, because not Active withholds the value of supplies and active
    /// withholds the tax.
    /// </summary>
    /// <summary>
    /// <see cref="For"/> for a payment to <paramref name="supplierId"/>, as the answer to the
    /// withholding query.
    /// </summary>
    public static Result<StWithholdingResult> Evaluate(
        WithholdingTaxOptions options,
        Guid supplierId,
        IReadOnlyList<StWithholdingBillFigures> bills,
        bool? supplierActive)
        => Result.Success(For(options, supplierActive, bills));

    public static StWithholdingResult For(
        WithholdingTaxOptions options,
        bool? supplierActive,
        IReadOnlyList<StWithholdingBillFigures> bills)
    {
        // With withholding off, this returns 0, not null. Null is kept for "enter it yourself".
        if (!options.SalesTaxOnPayments)
            return new StWithholdingResult(0, string.Empty);

        if (bills.Count == 0)
            return new StWithholdingResult(null,
                "Paid on account, not against a bill: enter the sales tax withheld yourself, if any.");

        // Unknown all the way down, not "treated as not Active": those are opposite paths.
        if (supplierActive is null)
            return new StWithholdingResult(null,
                "The supplier's sales tax ATL status isn't known: check it, then enter the sales tax withheld yourself.");

        // An unset or unrecognised agent is treated as Company.
        var agent = SalesTaxAgent.All.Contains(options.SalesTaxAgent)
            ? options.SalesTaxAgent
            : SalesTaxAgent.Company;

        // Worth saying whenever a bill has a third schedule line, because the number
        // doesn't show that there was one.
        var thirdScheduleClause = bills.Any(b => b.ThirdScheduleValue > 0 || b.ThirdScheduleTax > 0)
            ? " 3rd Schedule goods are left out."
            : string.Empty;

        // The registered-buyer and AOP/individual exemption applies only to an Active supplier. A
        // not Active supplier always reaches the branches below.
        if (supplierActive == true)
        {
            // Nothing is withheld from an Active supplier by a registered buyer or by an
            // AOP or individual.
            if (options.SalesTaxRegistered || agent == SalesTaxAgent.AopOrIndividual)
                return new StWithholdingResult(0,
                    "Supplier is Active on the sales tax ATL: nothing withheld (11th Schedule, supplies by an Active taxpayer).");

            // Example: SalesTax 180, ThirdScheduleTax 30, fraction 20, Applied 590 of Total 1180.
            // Then 150 × 20% × 0.5 = 15.00.
            var fraction = Math.Clamp(options.SalesTaxActiveFraction, 0m, 100m);
            return new StWithholdingResult(
                Math.Round(bills.Sum(b => Math.Max(0, b.SalesTax - b.ThirdScheduleTax) * fraction / 100m * Portion(b)), 2),
                $"{fraction:0.##}% of the sales tax on the bill, supplier Active (11th Schedule S.No 1).{thirdScheduleClause}");
        }

        // A Government agent takes the whole non-third-schedule tax from a not Active supplier,
        // whatever the configured percent.
        if (agent == SalesTaxAgent.Government)
            return new StWithholdingResult(
                Math.Round(bills.Sum(b => Math.Max(0, b.SalesTax - b.ThirdScheduleTax) * Portion(b)), 2),
                "The whole sales tax on the bill, supplier not Active (11th Schedule S.No 3)." + thirdScheduleClause);

        // Example: ValueExclTax 1000, ThirdScheduleValue 200, percent 5, fully applied. Then 800 ×
        // 5% = 40.00.
        var percent = Math.Clamp(options.SalesTaxNonActivePercent, 0m, 100m);
        return new StWithholdingResult(
            Math.Round(bills.Sum(b => Math.Max(0, b.ValueExclTax - b.ThirdScheduleValue) * percent / 100m * Portion(b)), 2),
            $"{percent:0.##}% of the value of supplies, supplier not Active on the sales tax ATL (11th Schedule S.No 4).{thirdScheduleClause}");
    }

    /// <summary>
    /// Whether a sold line is a 3rd schedule line: its sale type is one of the third‑schedule
    /// rows. The line's scenario is read first, else the product's sale type; a scenario is
    /// resolved to its sale type.
    /// </summary>
    public static bool IsThirdSchedule(string? lineScenario, string? productSaleType)
    {
        // A blank or whitespace scenario falls through to the product's sale type.
        var code = !string.IsNullOrWhiteSpace(lineScenario) ? lineScenario : productSaleType;
        // A code that isn't a known scenario is checked as a sale type itself.
        return FbrSaleTypes.IsThirdSchedule(FbrScenarios.Resolve(code)?.SaleType ?? code);
    }

    /// <summary>The application against this bill as a share of the bill, at most the whole.</summary>
    internal static decimal Portion(StWithholdingBillFigures b) =>
        b.Total <= 0 ? 0 : Math.Min(1, b.Applied / b.Total);
}
