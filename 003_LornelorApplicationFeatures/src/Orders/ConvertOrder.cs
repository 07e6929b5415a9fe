using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Requests;

namespace Lornelor.Application.Features.Orders;

/// <summary>
/// Number may be null; Id and Target identify the document the conversion produced.
/// </summary>
public record OrderConversionResult(OrderTarget Target, Guid Id, string? Number);

/// <summary>
/// Turn an order into the next document up the chain → the new document.
/// </summary>
public record ConvertOrderCommand(Guid Id, OrderTarget Target, DateTime Date)
    : IRequest<Result<OrderConversionResult>>;
