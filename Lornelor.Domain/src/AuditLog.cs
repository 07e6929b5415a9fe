/*
 * Captures one audited action: who did it, what kind of action, which module and entity, and the
 * before and after values as strings. Every property has a private setter and no method changes
 * them after construction, so an entry is fixed once built. CompanyId and EntityId are nullable,
 * so an entry can belong to no company or to no particular record.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class AuditLog : BaseEntity
{
    public Guid? CompanyId { get; private set; }

    public string UserId { get; private set; } = string.Empty;

    public string Username { get; private set; } = string.Empty;

    public AuditAction Action { get; private set; }

    public string Module { get; private set; } = string.Empty;

    public string EntityName { get; private set; } = string.Empty;

    public Guid? EntityId { get; private set; }

    public string? PreviousValues { get; private set; }

    public string? NewValues { get; private set; }

    public string AppVersion { get; private set; } = string.Empty;

    public string Description { get; private set; } = string.Empty;

    public string IpAddress { get; private set; } = string.Empty;

    public DateTime OccurredOn { get; private set; }

    private AuditLog()
    {
    }

    public AuditLog(
        Guid? companyId,
        string userId,
        string username,
        AuditAction action,
        string module,
        string entityName,
        Guid? entityId,
        string? previousValues,
        string? newValues,
        string description,
        string deviceId,
        string ipAddress = "",
        string appVersion = "")
    {
        CompanyId = companyId;
        UserId = userId;
        Username = username;
        Action = action;
        Module = module;
        EntityName = entityName;
        EntityId = entityId;
        PreviousValues = previousValues;
        NewValues = newValues;
        Description = description;
        DeviceId = deviceId;
        IpAddress = ipAddress;
        AppVersion = appVersion;
        // OccurredOn comes from the UTC clock here rather than from a parameter, so it records
        // when the entry object was built.
        OccurredOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }
}
