namespace Lornelor.Domain.Enums;

/// <summary>
/// How an invoice or receipt is paid.
/// </summary>
public enum InvoicePaymentMode
{
    Cash,
    Credit,
    Bank,
    Paid,
    Transfer = Bank
}
