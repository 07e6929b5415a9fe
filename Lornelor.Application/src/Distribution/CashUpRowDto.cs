/*
 * Holds one seller's cash-up figures and derives the closing cash balance from them.
 */
namespace Lornelor.Application.Features.Distribution;

public sealed record CashUpRowDto(
    Guid UserId, string Name, decimal Opening, decimal CashSales,
    decimal CashCollected, decimal BankCollected, decimal HandedIn, int Receipts)
{
    /// <summary>
    /// BankCollected and Receipts are left out, so opening 100, sales 50, collected 20, handed in
    /// 120 gives 50.
    /// </summary>
    public decimal Closing => Opening + CashSales + CashCollected - HandedIn;
}
