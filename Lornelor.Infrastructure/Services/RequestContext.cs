using System.Text.Json;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Infrastructure.Services;

/// <summary>
/// Who is calling, filled by the start once per request from the caller's sign-in (user, business,
/// role, permissions and role limits); empty for an anonymous call, but for the device the request names.
/// </summary>
public sealed class CurrentUserService(DeviceService device) : ICurrentUserService
{
    public Guid? UserId { get; private set; }
    public Guid? CompanyId { get; private set; }
    public string? Username { get; private set; }
    public string? FullName { get; private set; }
    public bool IsAuthenticated => UserId is not null;
    /// <summary>The session's device; before sign-in, the one the request names (X-Device-Id), if any.</summary>
    public string? DeviceId => _deviceId ?? (device.DeviceId == DeviceService.Server ? null : device.DeviceId);
    string? _deviceId;
    public UserRole? CurrentRole { get; private set; }
    public RoleLimits? Limits { get; private set; }
    public string? Plan { get; private set; }
    public Guid? ClientId { get; private set; }
    public bool IsOwner { get; private set; }
    public Guid? SessionId { get; private set; }
    Dictionary<string, bool> _permissions = new(StringComparer.OrdinalIgnoreCase);

    public void SignIn(Guid userId, string username, string fullName, Guid companyId, UserRole role,
        string? permissionsJson, RoleLimits? limits, Guid? clientId, bool isOwner, string? plan, string? deviceId, Guid? sessionId = null)
    {
        (UserId, Username, FullName, CompanyId, CurrentRole) = (userId, username, fullName, companyId, role);
        (Limits, ClientId, IsOwner, Plan, _deviceId, SessionId) = (limits, clientId, isOwner, plan, deviceId, sessionId);
        _permissions = ReadPermissions(permissionsJson);
    }

    /// <summary>Copies another request's caller, for work that runs in a scope of its own.</summary>
    public void CopyFrom(ICurrentUserService other)
    {
        if (other is not CurrentUserService o) return;
        (UserId, CompanyId, Username, FullName, _deviceId, CurrentRole) = (o.UserId, o.CompanyId, o.Username, o.FullName, o._deviceId, o.CurrentRole);
        (Limits, Plan, ClientId, IsOwner, SessionId, _permissions) = (o.Limits, o.Plan, o.ClientId, o.IsOwner, o.SessionId, o._permissions);
    }

    /// <summary>The owner and the administrators may do everything; everyone else what their flags say.</summary>
    public bool HasPermission(string permissionName) =>
        IsOwner || CurrentRole is UserRole.Owner or UserRole.Administrator
        || _permissions.TryGetValue(permissionName, out var allowed) && allowed;

    static Dictionary<string, bool> ReadPermissions(string? json)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var p in doc.RootElement.EnumerateObject())
                    result[p.Name] = p.Value.ValueKind == JsonValueKind.True;
            else if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var p in doc.RootElement.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String) result[p.GetString()!] = true;
        }
        catch (JsonException) { }
        return result;
    }
}

/// <summary>The calling device, as the request names it (headers X-Device-Id, X-Device-Name, X-App-Version).</summary>
public sealed class DeviceService : IDeviceService
{
    /// <summary>The id when the request names no device: the server itself.</summary>
    public const string Server = "server";
    public string DeviceId { get; set; } = Server;
    public string DeviceName { get; set; } = Environment.MachineName;
    public string Platform { get; set; } = "API";
    public string AppVersion { get; set; } = typeof(DeviceService).Assembly.GetName().Version?.ToString() ?? "";
    public RequestChannel Channel { get; set; }
}

/// <summary>A new DI scope that carries the caller's user, business and device.</summary>
public sealed class RequestScopeFactory(IServiceScopeFactory scopes, ICurrentUserService currentUser, IDeviceService device) : IRequestScopeFactory
{
    public AsyncServiceScope CreateScope()
    {
        var scope = scopes.CreateAsyncScope();
        scope.ServiceProvider.GetRequiredService<CurrentUserService>().CopyFrom(currentUser);
        var inner = scope.ServiceProvider.GetRequiredService<DeviceService>();
        (inner.DeviceId, inner.DeviceName, inner.Platform, inner.AppVersion, inner.Channel) =
            (device.DeviceId, device.DeviceName, device.Platform, device.AppVersion, device.Channel);
        return scope;
    }
}
