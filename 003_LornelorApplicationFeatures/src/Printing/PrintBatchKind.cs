using System.Net.Mail;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Receipts;
using Lornelor.Application.Features.Raw.Queries;
using Lornelor.Application.Features.Verification;
using Lornelor.Application.Features.Vouchers.Commands;
using MediatR;
using FluentValidation;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Printing;

/// <summary>
/// AllVouchers sits between the single voucher kinds; append new kinds at the end so the others
/// keep their numbers.
/// </summary>
public enum PrintBatchKind
{
  ReceiptVouchers,
  PaymentVouchers,
  JournalVouchers,
  AllVouchers,
  SalesInvoices,
  PurchaseInvoices
}
