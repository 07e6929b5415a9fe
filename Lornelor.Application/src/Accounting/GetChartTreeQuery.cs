using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Requests the company's chart of accounts.
/// </summary>
public record GetChartTreeQuery : IRequest<Result<IReadOnlyList<ChartAccountDto>>>;
