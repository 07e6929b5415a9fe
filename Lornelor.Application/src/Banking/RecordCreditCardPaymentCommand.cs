using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Records the business paying off its credit card — money leaves a bank account
/// and the card liability shrinks by the same amount.
///
/// <para>
/// Dr the card liability account, Cr the asset it is paid from. The liability's
/// debit side is what reduces it, so paying the card down is indistinguishable in
/// the books from any other settlement of a payable: the same balanced pair the
/// ARAP settlement service posts, against a ledger account rather than a party.
/// </para>
/// </summary>
public record RecordCreditCardPaymentCommand(
    DateTime Date,
    Guid CardAccountId,
    Guid PaidFromAccountId,
    decimal Amount,
    string? Reference = null,
    string? Description = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>A payment is dated, so its posting date is when it cleared.</summary>
    public DateTime? PostingDate => Date;
}
