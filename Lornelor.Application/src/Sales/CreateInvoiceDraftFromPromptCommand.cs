/*
 * Defines a MediatR request that carries a prompt string and expects a Result holding an invoice
 * number and a message, and also implements the IAffectsDashboardStats interface.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public sealed record CreateInvoiceDraftFromPromptResult(string InvoiceNumber, string Message)
{
    public string InvoiceNumber { get; init; } = InvoiceNumber;

    public string Message { get; init; } = Message;
}

public sealed record CreateInvoiceDraftFromPromptCommand(string Prompt) : IRequest<Result<CreateInvoiceDraftFromPromptResult>>, IAffectsDashboardStats
{
    public string Prompt { get; init; } = Prompt;
}
