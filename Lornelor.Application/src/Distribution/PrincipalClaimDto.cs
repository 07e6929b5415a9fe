/*
 * Carries one supplier claim as a flat record and derives its status label and the amount still
 * owed from its status.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>A claim against a supplier.</summary>
public sealed record PrincipalClaimDto(
    Guid Id, string Number, DateTime Date, Guid SupplierId, string Principal,
    PrincipalClaimKind Kind, DateTime? PeriodFrom, DateTime? PeriodTo,
    decimal Amount, decimal AcceptedAmount, decimal SettledAmount,
    string? Reference, string? Description,
    PrincipalClaimStatus Status, DateTime? SettledOn, string? DebitNoteNumber)
{
    public string KindText    => PrincipalClaims.KindName(Kind);
    /// <summary>
    /// Any status not matched here is shown as Lodged.
    /// </summary>
    public string StatusText  => Status switch
    {
        PrincipalClaimStatus.Accepted => "Accepted",
        PrincipalClaimStatus.Settled  => "Settled",
        PrincipalClaimStatus.Rejected => "Rejected",
        _                              => "Lodged",
    };
    /// <summary>
    /// Settled and rejected claims owe nothing; an accepted claim owes its accepted amount less
    /// what is settled, and any other claim owes its full amount less that. For example, accepted
    /// 400 with 150 settled gives 250.
    /// </summary>
    public decimal Outstanding => Status is PrincipalClaimStatus.Settled or PrincipalClaimStatus.Rejected
        ? 0m : (Status == PrincipalClaimStatus.Accepted ? AcceptedAmount : Amount) - SettledAmount;
}
