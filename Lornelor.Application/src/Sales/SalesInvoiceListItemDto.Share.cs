namespace Lornelor.Application.Features.Sales;

public sealed partial record SalesInvoiceListItemDto
{
    /// <summary>
    /// Whether the invoice can be sent to the customer (WhatsApp, e-mail): only a confirmed one —
    /// a draft isn't final yet and a voided one no longer stands.
    /// </summary>
    public bool CanShare => !IsDraft && !IsVoided;
}
