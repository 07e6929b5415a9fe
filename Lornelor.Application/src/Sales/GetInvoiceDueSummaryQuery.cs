/*
 * A parameterless request answered with a Result holding an InvoiceDueSummaryDto.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record GetInvoiceDueSummaryQuery : IRequest<Result<InvoiceDueSummaryDto>>;
