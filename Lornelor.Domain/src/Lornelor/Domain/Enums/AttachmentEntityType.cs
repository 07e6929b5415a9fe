namespace Lornelor.Domain.Enums;

/// <summary>
/// The kind of document a file is attached to.
/// </summary>
public enum AttachmentEntityType
{
    Voucher,
    SalesInvoice,
    PurchaseInvoice
}
