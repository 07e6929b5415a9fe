namespace Lornelor.Domain.Entities;

/// <summary>
/// The standard chart's accounts that LORNELOR posts to by code or builds its reports on. They
/// must stay in every company's chart.
/// </summary>
public static class SystemAccountCodes
{
    public const string MainCash = "1101001";
    public const string MainBank = "1102001";
    public const string TradeDebtors = "1103001";
    public const string DueFromCollectors = "1103002";
    public const string StockInTrade = "1104001";
    public const string AdvancesToStaff = "1105002";
    public const string SalesTaxInput = "1106001";
    public const string IncomeTaxDeductedAtSource = "1106002";
    public const string AdvanceIncomeTaxPaid = "1106003";
    public const string AdvanceTax236G = "1106004";
    public const string AdvanceTax236H = "1106005";
    public const string AdvanceIncomeTaxOnImports = "1106006";
    public const string TradeCreditors = "2101001";
    public const string OtherPayables = "2101004";
    public const string GoodsReceivedNotBilled = "2101005";
    public const string ExpenseClaimsPayable = "2101006";
    public const string SalesTaxPayable = "2102001";
    public const string FurtherTaxPayable = "2102002";
    public const string FedPayable = "2102003";
    public const string AdvanceIncomeTaxCollected = "2102004";
    public const string WhtPayable = "2103001";
    public const string OwnersCapital = "3101001";
    public const string Reserves = "3101002";
    public const string RetainedEarnings = "3101003";
    public const string OpeningBalanceDifference = "3101005";
    public const string Sales = "4101001";
    public const string SalesReturns = "4101099";
    public const string GainOnDisposalOfAssets = "4201002";
    public const string DiscountReceived = "4201003";
    public const string ExchangeGain = "4201099";
    public const string OpeningInventory = "5101001";
    public const string Purchases = "5101002";
    public const string PurchaseReturns = "5101003";
    public const string CostOfStockSold = "5101005";
    public const string DamagedAndExpiredStock = "5101006";
    public const string ClosingStock = "5101007";
    public const string ClosingStockAdjustment = "5101098";
    public const string SalariesAndWages = "6101001";
    public const string FreightOutward = "6102001";
    public const string DiscountAllowed = "6102004";
    public const string Depreciation = "6103001";
    public const string LossOnDisposalOfAssets = "6103003";
    public const string ExchangeLoss = "6104099";
    public const string RoundedOff = "6101098";

    /// <summary>
    /// The asset account advance income tax paid on a purchase is kept in, by the section it was
    /// taken under: 236G, 236H and 148 (imports) each have their own; any other section, or
    /// none, goes to Advance Income Tax Paid.
    /// </summary>
    public static string AdvanceTaxPaidFor(string? section) =>
        section?.Trim().ToUpperInvariant() switch
        {
            "236G" => AdvanceTax236G,
            "236H" => AdvanceTax236H,
            "148" => AdvanceIncomeTaxOnImports,
            _ => AdvanceIncomeTaxPaid,
        };
}
