using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Pos;

/// <summary>A customer as the POS sale screen needs them: who they are, what they owe
/// right now (<see cref="Balance"/> — positive = they owe us), their credit limit,
/// and whether they are blocked.</summary>
/// <param name="Id">Customer id sent to the sale.</param>
/// <param name="Code">Short identifier shown on the card.</param>
/// <param name="Name">Customer name.</param>
/// <param name="Phone">Phone number.</param>
/// <param name="Balance">Current balance; positive = the customer owes us.</param>
/// <param name="CreditLimit">Credit limit; shown in the summary only when above 0.</param>
/// <param name="IsBlocked">Whether the customer is blocked.</param>
/// <param name="LastSaleOn">Date of their last sale, null if they've never bought.</param>
/// <param name="LastSaleTotal">Total of their last sale, null if they've never bought.</param>
public sealed record PosCustomerDto(
    Guid Id,
    string Code,
    string Name,
    string Phone,
    decimal Balance,
    decimal CreditLimit,
    bool IsBlocked,
    DateTime? LastSaleOn,
    decimal? LastSaleTotal)
{
    /// <summary>"Owes 80,000 · limit 150,000 · last bought 21 Jun (60,000) · BLOCKED".
    /// What a cashier glances at while ringing up someone who owes.</summary>
    public string Summary =>
        $"Owes {Balance:N0}"
        + (CreditLimit > 0 ? $" · limit {CreditLimit:N0}" : "")
        + (LastSaleOn is { } last ? $" · last bought {last:dd MMM} ({LastSaleTotal:N0})" : "")
        + (IsBlocked ? " · BLOCKED" : "");
}

/// <summary>Customers matching the term, for the POS credit-sale picker.</summary>
/// <param name="Term">Search text.</param>
public record FindPosCustomersQuery(string Term) : IRequest<Result<IReadOnlyList<PosCustomerDto>>>;
