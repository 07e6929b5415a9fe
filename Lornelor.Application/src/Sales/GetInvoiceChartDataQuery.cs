/*
 * Query for daily sales chart points, covering seven days by default.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record GetInvoiceChartDataQuery(int Days = 7) : IRequest<Result<IReadOnlyList<DailySalesChartPoint>>>;
