/*
 * Declares an immutable purchase register row whose balance is computed from its total and paid
 * amounts rather than stored.
 */
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Reporting;

public record PurchaseRegisterRowDto(
    Guid InvoiceId,
    DateTime Date,
    string DocumentNumber,
    string SupplierName,
    string SupplierBillNumber,
    decimal SubTotal,
    decimal Tax,
    decimal Total,
    decimal FurtherTax = 0,
    decimal AdvanceTax = 0,
    decimal Paid = 0)
{
    /// <summary>
    /// Recomputed on every read; for example, Total 1000 with Paid left at its default of 0 gives
    /// Balance 1000.
    /// </summary>
    public decimal Balance => Total - Paid;
}
