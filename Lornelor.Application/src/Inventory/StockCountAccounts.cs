/*
 * Account names for stock count shortages and surpluses, plus StockGroup, an account code kept as
 * a string.
 */
namespace Lornelor.Application.Features.Inventory;

public static class StockCountAccounts
{
   public const string Shortage = "Stock Shortage and Write-offs";
   public const string Surplus = "Stock Surplus";
   public const string StockGroup = "5101";
}
