namespace Lornelor.Domain.Enums;

/// <summary>
/// How a point-of-sale bill was paid.
/// </summary>
public enum PosPaymentMethod
{
    Cash,
    Card,
    Wallet
}
