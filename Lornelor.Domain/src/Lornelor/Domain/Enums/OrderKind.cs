namespace Lornelor.Domain.Enums;

/// <summary>
/// The kind of an order document.
/// </summary>
public enum OrderKind
{
    Quotation = 0,
    SalesOrder = 1,
    PurchaseOrder = 2,
    PurchaseRequisition = 3,
    SupplierQuotation = 4,
    Grn = 5,
    SalesInvoice = 6,
    PurchaseInvoice = 7,
    Sales = SalesOrder,
    Purchase = PurchaseOrder,
    Requisition = PurchaseRequisition
}
