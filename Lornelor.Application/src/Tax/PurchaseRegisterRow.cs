/*
 * Holds one purchase document for the purchase register; SalesTaxReturnDto sums its excluding-tax
 * and tax amounts.
 */
namespace Lornelor.Application.Features.Tax
{
    public record PurchaseRegisterRow(
        string SupplierNtn,
        string SupplierCnic,
        string SupplierName,
        string SupplierType,
        string Province,
        string DocumentType,
        string DocumentNumber,
        string OurNumber,
        DateTime DocumentDate,
        decimal ValueExcludingTax,
        decimal SalesTax,
        decimal InvoiceValue = 0m,
        decimal InvoiceFurtherTax = 0m)
    {
        /// <summary>
        /// Leaves out InvoiceValue and InvoiceFurtherTax; for example, 1000 plus 170 gives 1170.
        /// </summary>
        public decimal TotalValue => ValueExcludingTax + SalesTax;
    }
}
