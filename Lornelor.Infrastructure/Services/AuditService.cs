using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Infrastructure.Services;

/// <summary>Writes one AuditLog row per call, stamped with the company, user and device of the request.</summary>
public sealed class AuditService(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device) : IAuditService
{
    public async Task LogAsync(string module, string entityName, Guid? entityId, AuditAction action,
        string description, object? previousValues = null, object? newValues = null,
        CancellationToken cancellationToken = default)
    {
        // An open tenant scope takes precedence over the user's own company.
        var companyId = TenantScope.TryGetCompanyId(out var scoped) ? scoped : currentUser.CompanyId;
        db.AuditLogs.Add(new AuditLog(companyId, currentUser.UserId?.ToString() ?? "", currentUser.Username ?? "",
            action, module, entityName, entityId, Json(previousValues), Json(newValues), description,
            device.DeviceId, appVersion: device.AppVersion));
        // Saves at once, so any changes the caller still has pending are written in the same save.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A string is stored as given. Any other value is serialized to JSON.
    /// </summary>
    static string? Json(object? value) => value switch
    {
        null => null,
        string s => s,
        _ => JsonSerializer.Serialize(value),
    };
}
