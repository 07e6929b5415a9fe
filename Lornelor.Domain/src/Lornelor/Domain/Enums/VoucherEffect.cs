namespace Lornelor.Domain.Enums;

/// <summary>
/// Which side of the books a voucher line falls on.
/// </summary>
public enum VoucherEffect
{
    Debit,
    Credit
}
