using MediatR;

using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Audit;

/// <summary>
/// One row of the audit trail. Action is display text kept beside the raw ActionValue, and Via and
/// AppVersion become empty strings when omitted.
/// </summary>
public sealed record AuditTrailEntryDto(
    Guid Id,
    DateTime OccurredOn,
    string OccurredOnDisplay,
    string Username,
    string Action,
    AuditAction ActionValue,
    string Module,
    string EntityName,
    Guid? EntityId,
    string Description,
    string? PreviousValues,
    string? NewValues,
    string DeviceId,
    string Via = "",
    string AppVersion = "");

/// <summary>
/// (id, name) pair used to populate dropdown options for
/// the Audit Trail filter bar.
/// </summary>
public sealed record AuditTrailFilterOptionDto(string Id, string Name);
