/*
 * Declares the MediatR request for loading one purchase document by its id, and the record shape
 * of each detail line it carries.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// SchemeRate and DiscountAmount default to zero, so callers may omit them.
/// </summary>
public sealed record PurchaseDocumentDetailLineDto(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    string UnitOfMeasure,
    decimal? SecondQuantity,
    string SecondUnit,
    string LineDescription,
    string SroScheduleNo,
    string SroItemSerialNo,
    decimal RetailPrice,
    string BatchNo,
    DateTime? ExpiryDate,
    string Serials,
    decimal SchemeRate = 0m,
    decimal DiscountAmount = 0m);

/// <summary>
/// The handler's answer arrives wrapped in a Result, with IsGrn passed alongside the id.
/// </summary>
public sealed record GetPurchaseDocumentQuery(Guid Id, bool IsGrn)
    : IRequest<Result<PurchaseDocumentDetailDto>>;
