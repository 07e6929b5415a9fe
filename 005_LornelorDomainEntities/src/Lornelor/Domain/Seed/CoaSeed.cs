using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Seed;

/// <summary>The standard chart's control accounts the party ledgers hang under.</summary>
public static class CoaSeed
{
    /// <summary>Customers' balances: Trade Debtors.</summary>
    public const string SalesControl = SystemAccountCodes.TradeDebtors;

    /// <summary>Suppliers' balances: Trade Creditors.</summary>
    public const string PurchasesControl = SystemAccountCodes.TradeCreditors;
}
