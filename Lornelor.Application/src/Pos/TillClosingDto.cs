/*
 * Records for till reporting: per-cashier receipt counts and sales, plus a closing's expected
 * cash, counted cash and difference.
 */
namespace Lornelor.Application.Features.Pos;
public sealed record TillCashierDto(string Cashier, int Receipts, decimal Sales);
public sealed record TillClosingDto(decimal OpeningFloat, decimal ExpectedCash,
    decimal CountedCash, decimal Difference, string? Note, string? ClosedBy, DateTime ClosedAtUtc);
