/*
 * Request for sales grouped by item group over an optional date range.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public record GetSalesByItemGroupQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null
) : IRequest<Result<IReadOnlyList<SalesByItemGroupRowDto>>>;
