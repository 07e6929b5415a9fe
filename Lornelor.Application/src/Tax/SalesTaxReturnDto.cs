/*
 * Carries a month's sales and purchase registers; every total is re-summed from the row lists on
 * each read.
 */
namespace Lornelor.Application.Features.Tax
{
    public record SalesTaxReturnDto(
        int Year,
        int Month,
        IReadOnlyList<SalesRegisterRow> Sales,
        IReadOnlyList<PurchaseRegisterRow> Purchases,
        decimal WithheldAsAgent = 0m)
    {
        public decimal SalesValue => Sales.Sum(r => r.ValueExcludingTax);
        public decimal OutputTax => Sales.Sum(r => r.SalesTax);
        public decimal FurtherTax => Sales.Sum(r => r.FurtherTax);

        public decimal PurchaseValue => Purchases.Sum(r => r.ValueExcludingTax);
        public decimal InputTax => Purchases.Sum(r => r.SalesTax);

        /// <summary>
        /// Output tax plus further tax, less input tax, plus tax withheld as agent; for example,
        /// 170 + 0 - 100 + 5 gives 75.
        /// </summary>
        public decimal Payable => OutputTax + FurtherTax - InputTax + WithheldAsAgent;

        public string Period => new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }
}
