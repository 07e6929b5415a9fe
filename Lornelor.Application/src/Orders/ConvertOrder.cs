/*
 * Declares the result of converting an order: the target, the resulting document's id and its
 * number, which may be null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

public record OrderConversionResult(OrderTarget Target, Guid Id, string? Number);
