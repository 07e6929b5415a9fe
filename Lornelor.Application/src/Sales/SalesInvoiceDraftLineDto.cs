using System.Text.Json.Serialization;
using FluentValidation;
using MediatR;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>A single line of a sales-invoice draft.</summary>
public sealed record SalesInvoiceDraftLineDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    Guid? ServiceId = null,
    decimal SchemeRate = 0m,
    decimal DiscountAmount = 0m,
    string? UnitOfMeasure = null,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    string? FbrScenarioId = null,
    decimal RetailPrice = 0m,
    decimal? DisplayQuantity = null,
    string? DisplayUnit = null,
    string? LineDescription = null);
