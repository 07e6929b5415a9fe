using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Orders;

/// <summary>
/// One line of an order. A record, so two snapshots compare by value.
/// </summary>
public record OrderLineDto(
    Guid ProductId,
    string? ProductCode,
    string? ProductName,
    string? Unit,
    decimal Quantity,
    decimal Rate,
    decimal TaxPercent,
    decimal Amount,
    decimal TaxAmount);
