using FluentValidation;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Behaviors;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Dashboard;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Import;
using Lornelor.Application.Features.Verification;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Infrastructure;
using Lornelor.Infrastructure.Persistence;
using Lornelor.Stubs;
using Lornelor.Update.Core;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Api;

/// <summary>The one registration of the product's parts, used by the start and by the tests.</summary>
public static class LornelorServices
{
    public static IServiceCollection AddLornelor(this IServiceCollection services, IConfiguration configuration)
    {
        var application = typeof(Result).Assembly;
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssembly(application);
            // Outermost first: exceptions and timing, then the caller's business in scope before any
            // gate reads it, then input checks, the permission gates, the activity register line of a
            // successful write, one write at a time, the document rules, all-or-nothing units (after
            // the rules, so a hold is not undone), and last the dashboard mark after a successful save.
            cfg.AddOpenBehavior(typeof(UnhandledExceptionBehavior<,>));
            cfg.AddOpenBehavior(typeof(LoggingBehavior<,>));
            cfg.AddOpenBehavior(typeof(CompanyScopeBehavior<,>));
            cfg.AddOpenBehavior(typeof(ValidationBehavior<,>));
            cfg.AddOpenBehavior(typeof(BooksReadsBehavior<,>));
            cfg.AddOpenBehavior(typeof(CompanyBooksBehavior<,>));
            cfg.AddOpenBehavior(typeof(PayrollReadsBehavior<,>));
            cfg.AddOpenBehavior(typeof(AuditTrailBehavior<,>));
            cfg.AddOpenBehavior(typeof(WriteGateBehavior<,>));
            cfg.AddOpenBehavior(typeof(NoTaxBehavior<,>));
            cfg.AddOpenBehavior(typeof(DailyChecksBehavior<,>));
            cfg.AddOpenBehavior(typeof(BooksLockBehavior<,>));
            cfg.AddOpenBehavior(typeof(DocumentApprovalBehavior<,>));
            cfg.AddOpenBehavior(typeof(AllOrNothingBehavior<,>));
            cfg.AddOpenBehavior(typeof(DashboardStatsRefreshBehavior<,>));
        });
        services.AddValidatorsFromAssembly(application, includeInternalTypes: true);
        services.AddApplicationServices(configuration);
        services.AddInfrastructure(configuration);
        services.AddStubs(configuration);
        services.AddSingleton<TokenService>();
        return services;
    }

    /// <summary>The Application's own services that handlers take in their constructors.</summary>
    static IServiceCollection AddApplicationServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IDashboardStatsRefreshService, DashboardStatsRefreshService>();
        // FBR's income-tax ATL list, kept in the data folder; Fbr:AtlUrl points its download at another address.
        services.AddSingleton<IIncomeTaxAtl>(_ => new IncomeTaxAtlStore(
            Path.Combine(configuration["Storage:Root"] ?? "data", "atl"), configuration["Fbr:AtlUrl"]));
        services.AddScoped<IBuyerTaxCheck, BuyerTaxCheck>();
        services.AddScoped<Notifier>();
        services.AddScoped<SaveVoucherCommandHandler>();
        services.AddScoped<FbrReferenceLists>();
        return services;
    }

    /// <summary>Keeps FBR's income-tax ATL list (Fbr:AtlUrl) and the signed WHT rate card
    /// (LORNELOR_PUBLIC_FILES_URL) current in the background, the saved card put in force first.</summary>
    public static void StartDailyChecks(this IServiceProvider services)
    {
        ((IncomeTaxAtlStore)services.GetRequiredService<IIncomeTaxAtl>()).StartDailyCheck();
        var rateCard = new WhtRateCardStore();
        rateCard.LoadSaved();
        rateCard.StartDailyCheck();
    }

    /// <summary>Creates the database schema when it isn't there yet.</summary>
    public static async Task CreateDatabaseAsync(this IServiceProvider services)
    {
        await using var scope = services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreatedAsync();
    }
}
