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
    Task LogAsync(string module, string entityName, Guid? entityId, AuditAction action,
        string description, object? previousValues = null, object? newValues = null,
        CancellationToken cancellationToken = default);
}
