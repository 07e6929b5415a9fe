/*
 * Fixed chart-of-accounts group codes, named here so callers do not spell out the numbers
 * themselves.
 */
namespace Lornelor.Application.Common.Interfaces;

public static class StandardGroupCodes
{
    public const string TradePayables = "2101";
    public const string TaxesPayable = "2102";
    public const string WhtPayable = "2103";
    public const string AdministrativeExpenses = "6101";
}
