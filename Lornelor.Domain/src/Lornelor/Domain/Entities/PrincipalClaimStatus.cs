namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a claim on a principal stands. A new claim is Lodged.
/// </summary>
public enum PrincipalClaimStatus
{
    Lodged = 0,
    UnderReview,
    Accepted,
    Rejected,
    Settled,
    Submitted = Lodged
}
