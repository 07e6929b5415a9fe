namespace Lornelor.Domain.Enums;

/// <summary>
/// How a voucher was entered.
/// </summary>
public enum VoucherMode
{
    General = 0,
    AgainstDocuments,
    SingleEntry,
    Transaction,
    Ledger,
    Bank,
    Transfer,
    Voucher,
    Recurring,
    Prepared,
    Legacy,
    ProductsAndServices
}
