using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// The buyer-tax rules the import applies to a spreadsheet row that leaves the two columns blank:
/// registered buyers owe no further tax; unregistered buyers pay 4%; and the suggested withholding
/// percent follows the buyer's income-tax status when the checker reports one.
/// </summary>
public static class BuyerTaxRules
{
    /// <summary>The standard Further Tax on an unregistered buyer's sale.</summary>
    public const decimal FurtherTaxPercent = 4m;

    /// <summary>The (FurtherTaxPercent, AdvanceSection, SuggestedAdvancePercent) a blank row takes for this buyer.</summary>
    public static (decimal FurtherTaxPercent, AdvanceTaxKind AdvanceSection, decimal SuggestedAdvancePercent) For(
        Customer customer, BuyerTaxStatus status, AdvanceTaxRates? rates = null)
    {
        // End consumers owe no further tax and no advance tax, whatever the feeds reported.
        if (FbrBuyerRules.IsEndConsumer(customer.RegistrationType))
            return (0m, AdvanceTaxKind.None, 0m);

        // A feed answer always wins. Only when the status is unknown does the stored registration
        // decide, by an exact, case-sensitive match with "Registered".
        var registered = status.SalesTaxActive ?? RegistrationOf(customer) == "Registered";
        var section = AdvanceTax.FromCode(customer.AdvanceTaxSection);
        var further = registered ? 0m : FurtherTaxPercent;
        // Only an explicit "on the list" counts as active. An unknown ATL status is treated as
        // inactive.
        var suggested = AdvanceTax.SuggestedPercent(section, status.IncomeTaxActive == true, rates);
        return (further, section, suggested);
    }

    /// <summary>The registration status the sheet file writes for the buyer ("End Consumer" for the sentinel).</summary>
    public static string RegistrationOf(Customer customer) =>
        FbrBuyerRules.IsEndConsumer(customer.RegistrationType)
            ? "End Consumer"
            : !string.IsNullOrWhiteSpace(customer.RegistrationType)
                ? FbrBuyerRules.NormalizeRegistrationType(customer.RegistrationType)
                : ImportPlanner.DefaultRegistration(customer.SalesTaxRegistrationNo, customer.NTNCNIC);
}
