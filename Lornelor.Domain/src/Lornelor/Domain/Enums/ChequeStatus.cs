namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a post-dated cheque stands. A new cheque is Pending.
/// </summary>
public enum ChequeStatus
{
    Pending,
    Cleared,
    Bounced,
    Cancelled
}
