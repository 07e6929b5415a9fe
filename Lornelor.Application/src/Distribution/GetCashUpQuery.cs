using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Per-seller cash position for the given <c>Date</c>: opening + cash sales + cash collected
/// − cash handed in = closing.</summary>
public sealed record GetCashUpQuery(DateTime Date) : IRequest<Result<IReadOnlyList<CashUpRowDto>>>;
