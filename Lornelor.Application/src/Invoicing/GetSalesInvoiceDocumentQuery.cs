using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// Query to retrieve a complete sales invoice document DTO by ID.
/// </summary>
public record GetSalesInvoiceDocumentQuery(Guid Id) : IRequest<Result<InvoiceDocumentDto>>;
