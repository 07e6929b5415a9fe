/*
 * Declares a MediatR query that asks for a purchase bill by its Guid, and the shape of its answer:
 * header values, the bill's lines and optional extras, wrapped in a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Purchases;

public sealed record PurchaseBillCopyDto(
    Guid SupplierId,
    DateTime BillDate,
    DateTime? DueDate,
    string? SupplierBillNumber,
    string? SupplierFbrInvoiceNumber,
    string? Notes,
    decimal TaxAmount,
    IReadOnlyList<PurchaseBillCopyLineDto> Lines,
    PurchaseBillExtras? Extras = null);

/// <summary>
/// SchemeRate and DiscountAmount default to 0m, so callers that build a line without them still
/// compile.
/// </summary>
public sealed record PurchaseBillCopyLineDto(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    string UnitOfMeasure,
    decimal? SecondQuantity,
    string? SecondUnit,
    string? LineDescription,
    string? SroScheduleNo,
    string? SroItemSerialNo,
    decimal RetailPrice,
    decimal SchemeRate = 0m,
    decimal DiscountAmount = 0m);

public sealed record GetPurchaseBillCopyQuery(Guid Id) : IRequest<Result<PurchaseBillCopyDto>>;
