/*
 * Maps each supplier claim kind to the label that the claim record shows as its kind text.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Display names for supplier claim kinds.</summary>
public static class PrincipalClaims
{
    /// <summary>
    /// Any kind without its own arm here is labelled Other.
    /// </summary>
    public static string KindName(PrincipalClaimKind kind) => kind switch
    {
        PrincipalClaimKind.Scheme        => "Scheme",
        PrincipalClaimKind.Discount      => "Discount",
        PrincipalClaimKind.DamagedGoods  => "Damaged goods",
        PrincipalClaimKind.ExpiredGoods  => "Expired goods",
        PrincipalClaimKind.PriceDifference => "Price difference",
        _                                 => "Other",
    };
}
