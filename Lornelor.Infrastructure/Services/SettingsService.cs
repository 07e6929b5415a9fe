using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Infrastructure.Services;

/// <summary>The company's AppSettings rows: plain strings, and typed values as JSON.</summary>
public sealed class SettingsService(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device) : ISettingsService
{
    Guid CompanyId => TenantScope.TryGetCompanyId(out var id) ? id : currentUser.CompanyId ?? Guid.Empty;

    public async Task<string?> GetAsync(string key, string? defaultValue = null, CancellationToken cancellationToken = default)
    {
        var companyId = CompanyId;
        var row = await db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == companyId && s.Key == key, cancellationToken);
        return row?.Value ?? defaultValue;
    }

    public async Task SetAsync(string key, string value, string category = "General", CancellationToken cancellationToken = default)
    {
        var companyId = CompanyId;
        var user = currentUser.UserId?.ToString() ?? "";
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.CompanyId == companyId && s.Key == key, cancellationToken);
        if (row is null) db.AppSettings.Add(new AppSetting(companyId, key, value, category, device.DeviceId, user));
        else row.UpdateValue(value, user);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
    {
        var text = await GetAsync(key, null, cancellationToken);
        if (string.IsNullOrWhiteSpace(text)) return defaultValue;
        try
        {
            if (typeof(T) == typeof(string)) return (T)(object)text;
            return JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Web) ?? defaultValue;
        }
        catch (JsonException)
        {
            return defaultValue;
        }
    }
}
