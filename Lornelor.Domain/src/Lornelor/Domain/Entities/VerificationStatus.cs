namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a request for verification stands. A new request is Pending.
/// </summary>
public enum VerificationStatus
{
    Pending,
    Verified,
    Rejected,
    Returned,
    Cancelled
}
