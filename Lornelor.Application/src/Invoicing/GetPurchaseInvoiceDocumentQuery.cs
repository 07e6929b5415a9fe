/*
 * MediatR request for one purchase invoice's document data, looked up by Guid and answered with a
 * wrapped Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Invoicing;

public record GetPurchaseInvoiceDocumentQuery(Guid Id) : IRequest<Result<InvoiceDocumentDto>>;
