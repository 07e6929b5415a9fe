/*
 * Lists the target document kinds for orders and holds the text marking a requisition with no
 * supplier chosen.
 */
using Lornelor.Application.Common;
using MediatR;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Orders;

public enum OrderTarget
{
  SalesOrder,
  SalesInvoice,
  PurchaseInvoice,
  PurchaseOrder,
  SupplierQuotation
}

internal static class Requisitions
{
  public const string NoSupplier = "Supplier not chosen";
}
