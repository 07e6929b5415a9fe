using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records money a field collector hands in: the collector, the amount (no more than they owe),
/// how it was handed in (cash or bank), the day (today when omitted) and a reference.
/// </summary>
public record CreateCollectorRemittanceCommand(
    Guid               CollectorUserId,
    decimal            Amount,
    InvoicePaymentMode PaymentMode = InvoicePaymentMode.Cash,
    DateTime?          Date        = null,
    string             Reference   = "")
    : IRequest<Result<CreateCollectorRemittanceResult>>, IAffectsDashboardStats, IPostsToBooks
{
    /// <summary>The remittance's Date as given; null lets the books lock check today.</summary>
    public DateTime? PostingDate => Date;
}
