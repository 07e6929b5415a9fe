namespace Lornelor.Domain.Enums;

/// <summary>
/// How much of a document has been paid.
/// </summary>
public enum PaymentStatus
{
    Unpaid = 0,
    Partial = 1,
    Paid = 2,
    Overpaid = 3,
    Overdue = 4,
    Refunded = 5,
    CreditApply = 6,
    Cancelled = 7,
    PartiallyPaid = Partial,
    FullyPaid = Paid
}
