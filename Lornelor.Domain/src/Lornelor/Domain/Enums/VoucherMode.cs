namespace Lornelor.Domain.Enums;

/// <summary>
/// How a voucher was entered. Transaction is the same mode as AgainstDocuments (a receipt or payment
/// set against invoices or bills), as the posting calls it; the modes after it keep their numbers.
/// </summary>
public enum VoucherMode
{
    General = 0,
    AgainstDocuments,
    SingleEntry,
    Transaction = AgainstDocuments,
    Ledger = 4,
    Bank,
    Transfer,
    Voucher,
    Recurring,
    Prepared,
    Legacy,
    ProductsAndServices
}
