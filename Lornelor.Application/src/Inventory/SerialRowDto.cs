using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>One tracked serial and where it is.</summary>
public sealed record SerialRowDto(
    Guid Id,
    Guid ProductId,
    string Code,
    string Name,
    string Serial,
    SerialStatus Status,
    string? Warehouse,
    string? InReference,
    DateTime InDate,
    string? OutReference,
    DateTime? OutDate);
