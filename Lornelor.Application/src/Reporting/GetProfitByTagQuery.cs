using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// One tag's profit breakdown. Profit is Sales − Returns − Cost + Charges − Expenses.
public sealed record TagProfitRowDto(
    string Tag,
    decimal Sales,
    decimal Returns,
    decimal Cost,
    decimal Charges,
    decimal Expenses)
{
    /// <summary>
    /// Charges add to profit. Example: Sales 100, Returns 10, Cost 60, Charges 5, Expenses 15 gives
    /// 20.
    /// </summary>
    public decimal Profit => Sales - Returns - Cost + Charges - Expenses;
}

/// <summary>
/// The per-tag profit matrix (Sales − Returns − Cost + Charges − Expenses),
/// optionally bounded by a date range.
/// </summary>
public sealed record GetProfitByTagQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<TagProfitRowDto>>>;
