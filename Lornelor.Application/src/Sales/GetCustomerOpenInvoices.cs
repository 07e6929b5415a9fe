using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Open sales invoices for a customer — the Apply-To picker options. <paramref name="CustomerId"/> is
/// required (there is no filtering by name: the name→id resolution is the UI's job).
/// </summary>
public record GetCustomerOpenInvoicesQuery(Guid CustomerId) : IRequest<Result<IReadOnlyList<CustomerOpenInvoiceDto>>>;

/// <summary>
/// Display shows BalanceDue rounded to two decimals. The date and number formats follow the current
/// culture, so 1234.5 shows as "1,234.50" under an English culture.
/// </summary>
public sealed record CustomerOpenInvoiceDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal BalanceDue,
    string PaymentStatusLabel)
{
    /// <summary>Picker display: number · date · outstanding balance.</summary>
    public string Display => $"{InvoiceNumber} · {InvoiceDate:dd MMM yyyy} · Due ₨ {BalanceDue:N2}";
}
