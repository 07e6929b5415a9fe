/*
 * Registers the infrastructure with dependency injection: an ApplicationDbContext on SQLite, the
 * current user and device services, some services as singletons and the rest as scoped. Where an
 * interface and its concrete scoped class are both registered, the interface is resolved through
 * that class. Both names then hand back one shared instance per scope.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Verification;
using Lornelor.Infrastructure.Persistence;
using Lornelor.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Infrastructure;

public static class DependencyInjection
{
    /// <summary>The database and the product's own services. The database file is the setting
    /// ConnectionStrings:Lornelor (default: lornelor.db in the working folder).</summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        var connection = configuration.GetConnectionString("Lornelor") ?? "Data Source=lornelor.db";
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(connection));
        // Because the interface is resolved through the concrete context, code asking for either
        // type in the same scope gets one context, and so shares its tracked changes and
        // transaction.
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());

        services.AddScoped<CurrentUserService>();
        services.AddScoped<ICurrentUserService>(sp => sp.GetRequiredService<CurrentUserService>());
        services.AddScoped<DeviceService>();
        services.AddScoped<IDeviceService>(sp => sp.GetRequiredService<DeviceService>());
        services.AddScoped<IRequestScopeFactory, RequestScopeFactory>();

        services.AddMemoryCache();
        // These singletons live as long as the app, so none of them may take a scoped service,
        // such as the context or the current user, in its constructor.
        services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.AddSingleton<IAppCache, MemoryAppCache>();
        services.AddSingleton<IAiUsageLimit, AiUsageLimit>();
        services.AddSingleton<ISupportCodeLocker, SupportCodeLocker>();
        services.AddSingleton<IFileStorageService, FileStorageService>();
        services.AddSingleton<IAppLicenseSettings, AppLicenseSettings>();
        services.AddScoped<ILicenseAllowlistService, LicenseAllowlistService>();

        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IEmailSender, EmailSender>();
        services.AddScoped<ILocalUserSyncService, LocalUserSyncService>();
        services.AddScoped<ILocalCompanySyncService, LocalCompanySyncService>();
        services.AddScoped<IAccountingService, AccountingService>();
        services.AddScoped<IInventoryService, InventoryService>();
        return services;
    }
}
