/*
 * Request for today's due sales invoices, returned as a read-only list.
 */
using System.Collections.Generic;
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record GetInvoicesDueTodayQuery : IRequest<Result<IReadOnlyList<SalesInvoiceDto>>>;
