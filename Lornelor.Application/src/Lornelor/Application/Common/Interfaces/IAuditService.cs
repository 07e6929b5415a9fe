using System.Runtime.CompilerServices;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Single entry point for audit logging.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// previousValues and newValues are optional; pass both to record a change as before and after.
    /// </summary>
    [OverloadResolutionPriority(1)]
    Task LogAsync(string module, string entityName, Guid? entityId, AuditAction action,
        string description, object? previousValues = null, object? newValues = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The same call under the other names parts of the product give its arguments
    /// (entity/entityType/tableName, recordId, message/reason, oldValue(s)/newValue, ct).
    /// </summary>
    Task LogAsync(string module, string? entityName = null, Guid? entityId = null, AuditAction action = default,
        string? description = null, object? previousValues = null, object? newValues = null,
        CancellationToken cancellationToken = default,
        string? entity = null, string? entityType = null, string? tableName = null, Guid? recordId = null,
        string? message = null, string? reason = null,
        object? oldValue = null, object? oldValues = null, object? newValue = null,
        CancellationToken ct = default)
        => LogAsync(module, entityName ?? entity ?? entityType ?? tableName ?? "",
            entityId ?? recordId, action, description ?? message ?? reason ?? "",
            previousValues ?? oldValues ?? oldValue, newValues ?? newValue,
            cancellationToken.CanBeCanceled ? cancellationToken : ct);
}
