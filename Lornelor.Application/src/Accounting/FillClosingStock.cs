using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>What the fill changed: the months filled and kept, the months that were
/// frozen, locked, not started or set to zero, and a message for the user.</summary>
public sealed record ClosingStockFillResult(
    int Filled, int Kept,
    IReadOnlyList<DateTime> Frozen, IReadOnlyList<DateTime> Locked,
    IReadOnlyList<DateTime> NotStarted, IReadOnlyList<DateTime> SetToZero, string Message);

/// <summary>
/// Fills the year's monthly closing-stock amounts on the chosen basis, using the given
/// gross-profit percentage where the basis needs one; amounts already entered are
/// replaced only when asked.
/// </summary>
public sealed record FillClosingStockCommand(
    DateTime YearEnd,
    ClosingStockBasis Basis,
    decimal? GpPercent = null,
    bool ReplaceEntered = false) :
    MediatR.IRequest<Result<ClosingStockFillResult>>;
