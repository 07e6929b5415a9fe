namespace Lornelor.Application.Features.Sales;

/// <summary>
/// One row of the charge register: a charge the user logged, waiting to be
/// invoiced or already invoiced.
/// </summary>
public sealed record PendingChargeDto(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    DateTime Date,
    string ChargeName,
    decimal Amount,
    string Note,
    Guid? BilledInvoiceId,
    string? BilledInvoiceNumber)
{
    /// <summary>
    /// A charge counts as waiting until an invoice is linked to it.
    /// </summary>
    public bool IsWaiting => !BilledInvoiceId.HasValue;

    public string StatusText => IsWaiting ? "Waiting" : "On " + BilledInvoiceNumber;
}
