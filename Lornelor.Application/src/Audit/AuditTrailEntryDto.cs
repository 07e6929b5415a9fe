namespace Lornelor.Application.Features.Audit;

/// <summary>
/// Read-only DTO for audit trail entries.
/// </summary>
public sealed record AuditTrailEntryDto(
    Guid Id,
    DateTime Timestamp,
    string Username,
    string Action,
    string Module,
    string Message,
    string Channel,
    string? EntityType,
    Guid? EntityId,
    string? OldValues,
    string? NewValues);
