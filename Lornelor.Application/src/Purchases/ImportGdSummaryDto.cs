/*
 * Carries a flat, immutable summary of one import record, with supplier, currency, exchange rate
 * and amount totals held as plain scalars instead of nested objects.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// PurchaseInvoiceId is the only nullable member, so a summary can exist with no linked invoice,
/// while every string member is declared non-nullable.
/// </summary>
public sealed record ImportGdSummaryDto(
    Guid Id,
    string GdNumber,
    DateTime GdDate,
    ImportGdStatus Status,
    Guid SupplierId,
    string Supplier,
    string Currency,
    decimal ExchangeRate,
    decimal DeclaredForeign,
    decimal DeclaredRupees,
    decimal AssessedRupees,
    decimal StockDuties,
    decimal InputSalesTax,
    decimal AdvanceIncomeTax,
    decimal ChargesTotal,
    decimal PaidToCustoms,
    decimal LandedTotal,
    Guid? PurchaseInvoiceId,
    string BillNumber,
    string CprNumber,
    string LcNumber);
