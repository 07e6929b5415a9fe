/*
 * Defines a slow-moving stock query as a MediatR request whose answer is a Result wrapping a
 * read-only list of product rows.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// LastSold and DaysSinceSale are nullable, so a row can carry no sale date.
/// </summary>
public sealed record SlowMovingRowDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    decimal Value,
    DateTime? LastSold,
    int? DaysSinceSale);

/// <summary>
/// Days defaults to 90, and AsOf defaults to null.
/// </summary>
public sealed record GetSlowMovingStockQuery(
    int Days = 90,
    DateTime? AsOf = null) : IRequest<Result<IReadOnlyList<SlowMovingRowDto>>>;
