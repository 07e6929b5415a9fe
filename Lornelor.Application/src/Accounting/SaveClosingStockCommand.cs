using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Saves — or clears, with no figure — the closing stock for a month. The
/// date is normalised to that month's last day so an out-of-month date
/// can't drift off it and quietly duplicate it. Frozen figures can't be
/// changed; unfreeze first.
/// </summary>
public sealed record SaveClosingStockCommand(DateTime Month, decimal? Amount, bool Frozen) : IRequest<Result>;
