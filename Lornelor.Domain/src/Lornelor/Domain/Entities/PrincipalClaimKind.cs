namespace Lornelor.Domain.Entities;

/// <summary>
/// What a claim on a principal is for.
/// </summary>
public enum PrincipalClaimKind
{
    Scheme,
    Discount,
    DamagedGoods,
    ExpiredGoods,
    PriceDifference
}
