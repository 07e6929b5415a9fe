/*
 * Picks which documents a print batch covers: one voucher type, all vouchers together, or sales or
 * purchase invoices.
 */
using System.Net.Mail;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Verification;
using MediatR;
using FluentValidation;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Printing;

public enum PrintBatchKind
{
  ReceiptVouchers,
  PaymentVouchers,
  JournalVouchers,
  AllVouchers,
  SalesInvoices,
  PurchaseInvoices
}
