namespace Lornelor.Domain.Enums;

/// <summary>
/// How a voucher was paid or received.
/// </summary>
public enum VoucherPaymentMethod
{
    Cash = 0,
    Cheque,
    Online,
    Card,
    Undefined,
    OnlineTransfer = Online,
    Transfer = Online
}
