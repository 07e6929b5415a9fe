using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records a customer receipt — customer-centric: name the customer, the amount,
/// and either which invoice this pays (optional) or a reference.
/// </summary>
public record CreateCustomerReceiptCommand(
    Guid           CustomerId,
    decimal        Amount,
    Guid?          SalesInvoiceId       = null,
    string?        Reference            = null,
    DateTime?      Date                  = null,
    InvoicePaymentMode PaymentMode       = InvoicePaymentMode.Cash,
    Guid?          CollectedByUserId    = null)
    : IRequest<Result<CreateCustomerReceiptResult>>, IAffectsDashboardStats, IPostsToBooks
{
    /// <summary>
    /// The posting date is the receipt's Date as given. When no date is supplied it stays null here
    /// rather than taking a default.
    /// </summary>
    public DateTime? PostingDate => Date;
}

public sealed record CreateCustomerReceiptResult(
    Guid    ReceiptId,
    string  DocumentNumber,
    Guid    JournalEntryId,
    decimal CustomerBalanceAfter,
    string  DebitAccount,
    string  CreditAccount,
    Guid?   CollectedByUserId);
