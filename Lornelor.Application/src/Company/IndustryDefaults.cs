/*
 * Turns a business type into a preset of company options by copying the given options and changing
 * only the named feature switches and invoice or purchase column flags. Four business types have a
 * preset, and any other type returns the options it was given. No state is kept between calls, so
 * the caller decides when to apply a preset and whether to save the result.
 */
namespace Lornelor.Application.Features.Company;

using Lornelor.Domain.Enums;

/// <summary>
/// The per-business-type defaults. These are suggestions only, applied when the business type is
/// applied to the options. Any other business type keeps the options as they are.
/// </summary>
public static class IndustryDefaults
{
    /// <summary>
    /// Any field a branch does not name keeps the caller's value, so the result depends on the
    /// options passed in. For example, Barcodes stays on after Wholesale because that branch never
    /// touches it. Presets also layer: Services followed by Wholesale leaves ServicePackages true,
    /// since Wholesale does not reset it.
    /// </summary>
    public static CompanyOptions Apply(CompanyIndustry industry, CompanyOptions options)
    {
        // The discard arm comes last, so an unlisted industry gets its options back untouched.
        // Each nested with copies Features, Invoice and Purchase separately, so every branch
        // except Services keeps the caller's Purchase settings as they are.
        return industry switch
        {
            CompanyIndustry.PosRetail => options with
            {
                Features = options.Features with
                {
                    Pos = true,
                    QuickInvoice = true,
                    Barcodes = true,
                    Quotations = false,
                    SalesOrders = false,
                    PurchaseOrders = false,
                    Grn = false,
                    Gdn = false,
                },
                Invoice = options.Invoice with { ShowWarehouse = false, ShowDispatch = false },
            },

            CompanyIndustry.FmcgTrading => options with
            {
                Features = options.Features with
                {
                    Gdn = true,
                    TeamCollections = true,
                    Barcodes = true,
                    Grn = true,
                    Pos = false,
                    QuickInvoice = false,
                    // An FMCG house is nearly always a distribution business — switch the
                    // route-sales workspace on with the rest of the mode.
                    Distribution = true,
                    DistRoutes = true,
                    DistShopTypes = true,
                    DistCreditDays = true,
                    DistLoadSheets = true,
                    DistReturnSheets = true,
                    DistVanStock = true,
                    DistRecoverySheets = true,
                    DistCashUp = true,
                    DistClaims = true,
                    DistDamagedReturns = true,
                    DistTargets = true,
                    DistNearExpiry = true,
                    DistProductivity = true,
                    DistSecondarySales = true,
                    DistVehicleCosts = true,
                },
                Invoice = options.Invoice with { ShowDispatch = true, ShowWarehouse = true },
            },

            CompanyIndustry.Wholesale => options with
            {
                Features = options.Features with
                {
                    Grn = true,
                    Gdn = true,
                    FixedAssets = true,
                    Pos = false,
                    QuickInvoice = false,
                },
                Invoice = options.Invoice with { ShowWarehouse = true, ShowDispatch = true },
            },

            // A services firm: no stock document flow, no retail counter, no physical stock — service
            // packages instead.
            CompanyIndustry.Services => options with
            {
                Features = options.Features with
                {
                    ServicePackages = true,
                    Pos = false,
                    QuickInvoice = false,
                    Barcodes = false,
                    Grn = false,
                    Gdn = false,
                    FbrPurchaseImport = false,
                },
                Invoice = options.Invoice with
                {
                    ShowMrp = false,
                    ShowSaleType = false,
                    ShowQty2 = false,
                    ShowScheme = false,
                    ShowWarehouse = false,
                    ShowDispatch = false,
                    ShowPassDate = false,
                },
                Purchase = options.Purchase with
                {
                    ShowMrp = false,
                    ShowQty2 = false,
                    ShowUom = false,
                    ShowHsCode = false,
                    ShowSaleType = false,
                    ShowSro = false,
                    ShowScheme = false,
                    ShowDispatch = false,
                    ShowPassDate = false,
                },
            },

            _ => options,
        };
    }
}
