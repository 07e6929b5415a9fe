namespace Lornelor.Domain.Enums;

/// <summary>
/// Who is on the other side of a voucher.
/// </summary>
public enum VoucherParty
{
    Customer,
    Supplier,
    Employee,
    Account,
    Expense,
    OtherAccount = Account,
    GeneralLedger = Account
}
