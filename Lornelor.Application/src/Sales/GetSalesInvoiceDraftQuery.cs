/*
 * Requests a sales invoice draft by Id, with a ForViewing flag that defaults to false.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record GetSalesInvoiceDraftQuery(Guid Id, bool ForViewing = false) : IRequest<Result<SalesInvoiceDraftDto>>;
