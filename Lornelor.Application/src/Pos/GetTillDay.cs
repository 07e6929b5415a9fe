using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Pos;

/// <summary>Till results for one trading day, with a breakdown per cashier.</summary>
public sealed record TillDayDto(
    DateTime       Date,
    int            Receipts,
    decimal        Sales,
    decimal        Discounts,
    decimal        Tax,
    decimal        CashSales,       // cash-paid sale amount
    decimal        CardSales,
    decimal        WalletSales,
    int            Refunds,
    decimal        CashRefunds,     // cash refunded — reduces the cash to account for
    IReadOnlyList<TillCashierDto> Cashiers,
    TillClosingDto? Closing)        // null if the day isn't closed
{
    /// <summary>Net cash = cash takings less cash refunds — what should be in the till.</summary>
    public decimal NetCash => CashSales - CashRefunds;
}

/// <summary>
/// Date may be left null here, unlike closing. Both requests return TillDayDto, so callers read one
/// shape whether or not the day is closed.
/// </summary>
public sealed record GetTillDayQuery(DateTime? Date = null) : IRequest<Result<TillDayDto>>;

/// <summary>
/// Date is required. NetCash on the result, e.g. 500 cash sales less 40 cash refunds = 460, is the
/// till figure beside the float and count.
/// </summary>
public sealed record CloseTillDayCommand(
    DateTime Date, decimal OpeningFloat, decimal CountedCash, string? Note = null)
    : IRequest<Result<TillDayDto>>;
