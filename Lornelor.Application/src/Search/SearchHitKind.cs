/*
 * Kinds of record a search hit can point to, from vouchers and invoices to parties, products and
 * accounts.
 */
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Search;

public enum SearchHitKind
{
  Voucher,
  SalesInvoice,
  PurchaseInvoice,
  JournalEntry,
  Cheque,
  Customer,
  Supplier,
  Product,
  Account
}
